/*
 * Migrates an old installation's data. The test sets the private static folder fields of
 * Migrate.Program and writes an old SQLite gdt_table and a RunDAT.dat file there. It then invokes
 * the private MigratePatients and MigrateRunningNumbers by reflection and checks what reached
 * Patient and Running.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Reflection;
using Terminal.Core.Dta;
using Terminal.Core.Gdt;
using Xunit;

namespace Terminal.Tests
{
    public class MigrateTests
    {
        static readonly Type PROGRAM = typeof(Migrate.Program);

        static void Run(string step)
        {
            // Steps are private static methods without parameters, called by name.
            PROGRAM.GetMethod(step, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }

        [Fact]
        public void PatientsAndRunningNumbersOfAnOldInstallation()
        {
            string exeFolder = Path.Combine(Path.GetTempPath(), "migrate-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(exeFolder, "data"));
            PROGRAM.GetField("exeFolder", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, exeFolder);
            PROGRAM.GetField("applicationData", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Path.Combine(exeFolder, "roaming"));

            using (var cnn = new SQLiteConnection("Data Source=" + Path.Combine(exeFolder, "GDTDataBase.db") + ";Version=3"))
            {
                cnn.Open();
                // Old dates are text in dd.MM.yyyy form. The rows vary: null and empty extra
                // dates, an empty first name, and a date without leading zeros.
                new SQLiteCommand("create table gdt_table (epid text, firstname text, lastname text, since text, end text, since_cheat text, end_cheat text);" +
                    "insert into gdt_table values ('M0', 'Nora', 'Null', '01.02.2020', '31.01.2021', NULL, NULL);" +
                    "insert into gdt_table values ('M1', 'Anna', 'Alt', '01.02.2020', '31.01.2021', '01.01.2020', '31.12.2020');" +
                    "insert into gdt_table values ('M2', 'Bert', 'Berg', '01.03.2020', '28.02.2021', '05.03.2020', '');" +
                    "insert into gdt_table values ('M3', '', 'Clown', '01.03.2020', '28.02.2021', '', '');" +
                    "insert into gdt_table values ('M4', 'Dora', 'Datum', '1.3.2020', '28.02.2021', '', '');", cnn).ExecuteNonQuery();
            }
            // Each line is institution:number.
            File.WriteAllLines(Path.Combine(exeFolder, "data", "RunDAT.dat"), new[] { "123456789:42", "987654321:-5", "12345:7", "111111111:1234", "222222222:x" });
            // Cleared so the count below holds only migrated entries.
            Running.Clear();

            Run("MigratePatients");
            Run("MigrateRunningNumbers");

            // NULL and empty extra dates both become null.
            Assert.Null(Patient.Get("M0").SinceCheat);
            Assert.Equal(new DateTime(2020, 12, 31), Patient.Get("M1").EndCheat);
            Assert.Equal(new DateTime(2021, 2, 28), Patient.Get("M2").End);
            Assert.Null(Patient.Get("M2").SinceCheat);
            // Rows with an empty first name, or with a date such as 1.3.2020, are not migrated.
            Assert.Null(Patient.Get("M3"));
            Assert.Null(Patient.Get("M4"));
            Assert.Equal(42, Running.Get("123456789").CurrentNumber);
            // A negative number is stored as -1. Of the five lines only two survive: the
            // five-digit institution, the four-digit number and the non-number are dropped.
            Assert.Equal(-1, Running.Get("987654321").CurrentNumber);
            Assert.Equal(2, Running.All().Count);
            Directory.Delete(exeFolder, true);
        }
    }
}
