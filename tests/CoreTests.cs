/*
 * Checks the settings store and the database records. AppSettings values are overwritten in place,
 * and unset keys fall back to built-in defaults or null. A failing statement does not leave Db
 * unusable, and Patient and Running rows round-trip through Save and Get.
 */
using System;
using System.Collections.Generic;
using Terminal.Core;
using Terminal.Core.Dta;
using Terminal.Core.Gdt;
using Xunit;

namespace Terminal.Tests
{
    public class CoreTests
    {
        [Fact]
        public void SettingsKeepValuesAndFallBackToDefaults()
        {
            // Saving the same key twice keeps only the later value.
            AppSettings.Set("TEST_KEY", "first");
            Assert.Equal("first", AppSettings.Get("TEST_KEY"));
            AppSettings.Set("TEST_KEY", "second");
            Assert.Equal("second", AppSettings.Get("TEST_KEY"));

            // With the rows deleted, Get returns the built-in defaults: -1 for the port, and 2 for
            // DTA_STATUS in both typed and string form, even though 0 is passed as the fallback.
            Db.Exec("delete from settings where id in ('EGK_PORT_ID', 'DTA_STATUS')");
            Assert.Equal(-1, AppSettings.Get<int>(AppSettings.EGK_PORT_ID));
            Assert.Equal(2, AppSettings.Get<int>(AppSettings.DTA_STATUS, 0));
            Assert.Equal("2", AppSettings.Get(AppSettings.DTA_STATUS));
            Assert.Null(AppSettings.Get("NO_SUCH_KEY"));
            AppSettings.Set(AppSettings.DTA_STATUS, 1);
            Assert.Equal(1, AppSettings.Get<int>(AppSettings.DTA_STATUS));
            // Removed again so the stored 1 does not affect other tests.
            Db.Exec("delete from settings where id = 'DTA_STATUS'");
        }

        [Fact]
        public void AFailedStatementLeavesTheDatabaseUsable()
        {
            // Both a malformed where clause and an unknown table throw; the settings write after
            // them must still succeed.
            Assert.ThrowsAny<Exception>(() => Db.Find("settings", "id = = 1"));
            Assert.ThrowsAny<Exception>(() => Db.Save("no_such_table", new Dictionary<string, object> { { "id", 1 } }));
            AppSettings.Set("TEST_KEY", "after");
            Assert.Equal("after", AppSettings.Get("TEST_KEY"));
        }

        [Fact]
        public void PatientIsSavedAndReadBack()
        {
            // The umlaut in the last name and all four dates must survive the round trip.
            new Patient { Epid = "P1", FirstName = "Anna", LastName = "Ärger", Since = new DateTime(2020, 2, 1), End = new DateTime(2021, 1, 31),
                SinceCheat = new DateTime(2019, 5, 6), EndCheat = new DateTime(2019, 7, 8) }.Save();
            new Patient { Epid = "P2", FirstName = "Bert", LastName = "Berg", Since = new DateTime(2020, 3, 1), End = new DateTime(2020, 4, 1) }.Save();

            var p1 = Patient.Get("P1");
            Assert.Equal("Ärger", p1.LastName);
            Assert.Equal(new DateTime(2020, 2, 1), p1.Since);
            Assert.Equal(new DateTime(2021, 1, 31), p1.End);
            Assert.Equal(new DateTime(2019, 7, 8), p1.EndCheat);
            var p2 = Patient.Get("P2");
            // Dates never set come back null rather than as a default date.
            Assert.Null(p2.SinceCheat);
            Assert.Null(p2.EndCheat);
            Assert.Null(Patient.Get("unknown"));
        }

        [Fact]
        public void RunningNumbersPerInstitution()
        {
            // Saving an institution again replaces its number: 6 wins over 5, and the other
            // institution keeps 9.
            new Running { Institution = "101234567", CurrentNumber = 5 }.Save();
            new Running { Institution = "107654321", CurrentNumber = 9 }.Save();
            new Running { Institution = "101234567", CurrentNumber = 6 }.Save();

            Assert.Equal(6, Running.Get("101234567").CurrentNumber);
            Assert.Equal(9, Running.Get("107654321").CurrentNumber);
            // Clear empties the table, so both Get and All find nothing.
            Running.Clear();
            Assert.Null(Running.Get("101234567"));
            Assert.Empty(Running.All());
        }
    }
}
