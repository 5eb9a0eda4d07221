/*
 * Tests the BDT export end to end and BdtCreator's field rules. The first test points the BDT
 * settings at an example XML and a temporary folder. It sends BDT_CREATE_BDT through a Controller
 * whose view has been created, then checks the message shown, the file's encoding and line
 * endings, the record order and length fields, and the log. It then repeats the export with
 * altered input and with a missing file. The second test fills BdtData.General with empty strings
 * plus a few chosen values, then checks which fields are written and what the log reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using mivovel;
using Terminal.Core;
using Xunit;

namespace Terminal.Tests
{
    public class BdtTests
    {
        /// <summary>
        /// Every BDT line is three length digits, a four-digit field id and the content, and a new
        /// record starts at field 8000. The text must begin with an 8000 line, or Last throws on
        /// the empty list.
        /// </summary>
        static List<List<string>> Records(string bdt)
        {
            var records = new List<List<string>>();
            foreach (string line in bdt.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (line.Substring(3, 4) == "8000")
                    records.Add(new List<string>());
                records.Last().Add(line);
            }
            return records;
        }

        [Fact]
        public void ExportGoesThroughTheModelIntoTheBdtFileAndItsLog()
        {
            string dir = Path.Combine(Path.GetTempPath(), "bdt-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string example = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "example", "bdt-export.xml");
            AppSettings.Set(AppSettings.BDT_INPUT_PATH, example);
            AppSettings.Set(AppSettings.BDT_OUTPUT_PATH, Path.Combine(dir, "export.bdt"));
            var controller = new Controller();
            var main = (MainView)controller.CreateView(false);

            controller.CallHandler(EventType.ON_MSG, MSG.BDT_CREATE_BDT, null);

            Assert.Contains("export.bdt\" gespeichert", main.messageBox.Text);
            // Windows-1252 without a byte order mark: one character is one byte, every line ends in CR LF.
            byte[] bytes = File.ReadAllBytes(Path.Combine(dir, "export.bdt"));
            string text = Encoding.GetEncoding(1252).GetString(bytes);
            Assert.NotEqual(0xEF, bytes[0]);
            Assert.Contains("Müller", text);
            Assert.EndsWith("\r\n", text);
            Assert.DoesNotContain("\n", text.Replace("\r\n", ""));
            var records = Records(text);
            // The first line of each record is its 8000 line, so its content is the record type.
            // Here index 9 is the 0023 record and indexes 5 to 8 are the patient records.
            Assert.Equal(new[] { "0020", "0022", "0010", "0101", "0190", "6100", "6200", "6100", "6200", "0023", "0021" },
                records.Select(r => r[0].Substring(7)));
            foreach (var record in records)
            {
                // The length field counts the line plus CR LF: "0160210" plus the seven-digit
                // modem number is 14 characters, so it begins with 016. Each record's 8100 field
                // holds the sum of these lengths over the whole record.
                Assert.All(record, line => Assert.Equal(line.Length + 2, int.Parse(line.Substring(0, 3))));
                Assert.Equal(record.Sum(line => line.Length + 2), int.Parse(record.Single(line => line.Substring(3, 4) == "8100").Substring(7)));
            }
            // Skip(1).Take(Count - 3) on the 11 records sums indexes 1 to 8, from the 0022 record
            // through the last 6200. Field 9202 of the 0023 record must hold that sum plus 56 as
            // eight digits, and its line length is 3+4+8+2 = 17.
            int body = records.Skip(1).Take(records.Count - 3).Sum(r => r.Sum(line => line.Length + 2));
            Assert.Contains("0179202" + (body + 56).ToString("00000000"), records[9]);
            string log = File.ReadAllText(Directory.GetFiles(dir, "log_bdt_*.txt").Single());
            Assert.Contains("++ Nr. 1002 : Schmidt, Anna ++", log);
            // The record type value "0020" must not show up in the log as a bad date.
            Assert.DoesNotContain("Das Datum \"0020\"", log);

            // a patient's own categories and control dates, an attest of two lines, an ik too short for 4111
            string own = Path.Combine(dir, "own.xml");
            // With an ik of "1", field 4111 of the 0101 record is written with empty content:
            // 3+4+0+2 = 9 gives "0094111". The checks below expect the control dates as 3672
            // fields and the free category as 3700 and 3701 in the first 6100 record, and the two
            // attest lines as two 6307 fields in the following 6200 record.
            File.WriteAllText(own, File.ReadAllText(example).Replace("<ik>109519005</ik>", "<ik>1</ik>")
                .Replace("</allergies_list>", "</allergies_list><control_date_list><control_date>01042026</control_date><control_date>01072026</control_date></control_date_list>" +
                    "<free_categorys><free_category><name>Hobby</name><text_list><text>Segeln</text></text_list></free_category></free_categorys>")
                .Replace("</therapy_list>", "</therapy_list><certificate_two_list><certificate_two><certificate_name>AU</certificate_name><certificate_info_list>" +
                    "<certificate_info>bis 06.03.</certificate_info><certificate_info>Erstbescheinigung</certificate_info></certificate_info_list></certificate_two></certificate_two_list>"));
            AppSettings.Set(AppSettings.BDT_INPUT_PATH, own);
            controller.CallHandler(EventType.ON_MSG, MSG.BDT_CREATE_BDT, null);
            records = Records(File.ReadAllText(Path.Combine(dir, "export.bdt"), Encoding.GetEncoding(1252)));
            Assert.Contains("0094111", records[3]);
            Assert.Equal(new[] { "367201042026", "367201072026", "3700Hobby", "3701Segeln" },
                records[5].Select(line => line.Substring(3)).Where(field => field.StartsWith("367") || field.StartsWith("370")));
            Assert.Equal(new[] { "6307bis 06.03.", "6307Erstbescheinigung" }, records[6].Select(line => line.Substring(3)).Where(field => field.StartsWith("6307")));

            // A missing input file is reported in the message area rather than thrown.
            AppSettings.Set(AppSettings.BDT_INPUT_PATH, Path.Combine(dir, "missing.xml"));
            controller.CallHandler(EventType.ON_MSG, MSG.BDT_CREATE_BDT, null);
            Assert.Contains("missing.xml\" konnte nicht gelesen werden.", main.messageBox.Text);
            // The view is disposed before the temporary folder and its log are deleted.
            main.Dispose();
            Directory.Delete(dir, true);
        }

        [Fact]
        public void FieldRulesAndValueChecks()
        {
            var data = new BdtData();
            // Every General property is set to "" first, so only the values chosen below have
            // content.
            foreach (var property in typeof(BdtData.General).GetProperties())
                property.SetValue(data.general, "");
            data.general.kbvNumber = "12A4567";
            data.general.establishmentNo = "123";
            data.general.practiceTyp = "1";
            data.general.softwareResponsible = new string('x', 71);
            data.general.practiceModemNumber = "0309876";
            var creator = new BdtCreator();

            // The log is read after this first call; the second createBDT call below only supplies
            // the 0022 record, where field 9601 is expected with empty content.
            var practice = Records(creator.createBDT(data))[2];
            string log = creator.ReadLogData();

            Assert.Contains("0099601", Records(creator.createBDT(data))[1]);
            // With practiceTyp "1", the 0010 record carries 0208 with empty content and has no
            // 0209 line at all.
            Assert.Contains("0090208", practice);
            Assert.DoesNotContain(practice, line => line.Substring(3, 4) == "0209");
            Assert.Contains("0160210" + "0309876", practice);
            // A bad value is reported with its field id and the reason. The double space in the
            // 0201 message must stay as it is for the match to hold.
            Assert.Contains("** 0101 : Der Wert \"12A4567\" ist keine Zahl.", log);
            Assert.Contains("** 0201 : \"123\" (3)  ist kleiner als 7.", log);
            Assert.Contains("** 0102 : \"" + new string('x', 71) + "\" (71) ist größer als 70.", log);
            // The valid modem number raises no log entry, and neither does the record type field
            // 8000.
            Assert.DoesNotContain("** 0210", log);
            Assert.DoesNotContain("** 8000", log);
        }
    }
}
