/*
 * Exercises bill creation from the example invoice XML. The constructor prepares the ini file the
 * code reads, an empty save folder and fresh running numbers; each test then drives Controller or
 * FillDataO and inspects the files written. The checks cover the per-insurer split with its
 * segment counts, sums and times, the order and accompanying files, and the running number on a
 * second run. Invalid data must stop everything with one error list, and each position's price
 * indicator must come from the right source.
 */
using System;
using System.IO;
using System.Linq;
using mivovel;
using Terminal.Core;
using Terminal.Core.Dta;
using Xunit;

namespace Terminal.Tests
{
    public class DtaTests : IDisposable
    {
        static readonly string EXAMPLE = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "example", "dta-invoices.xml");
        /// <summary>
        /// A new folder per test instance, so files written by different tests never mix.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "dta-" + Guid.NewGuid().ToString("N"));

        public DtaTests()
        {
            // Dakota's c:\dakotale\System\Annahmest.ini, which Mono opens under the working folder
            string ini = Path.Combine(Environment.CurrentDirectory, "c:", "dakotale", "System");
            Directory.CreateDirectory(ini);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Annahmest.ini"), Path.Combine(ini, "Annahmest.ini"), true);
            Directory.CreateDirectory(dir);
            // Bills, order files and logs all go under dir, which Dispose removes.
            AppSettings.Set(AppSettings.DTA_SAVE_DIR, dir);
            AppSettings.Set(AppSettings.DTA_LOAD_FILE, EXAMPLE);
            AppSettings.Set(AppSettings.DTA_PRICE_INDICATOR, "");
            // Running numbers restart, so the first bill per institution is numbered 00001.
            Running.Clear();
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// For each UNT segment, its first value must equal the segment count from the latest UNH
        /// through the UNT inclusive; a UNH at index 3 with its UNT at index 10 must read 8.
        /// </summary>
        static void AssertUntCounts(string[] segments)
        {
            int start = 0;
            for (int i = 0; i < segments.Length; i++)
            {
                if (segments[i].StartsWith("UNH"))
                    start = i;
                if (segments[i].StartsWith("UNT"))
                    Assert.Equal(i - start + 1, int.Parse(segments[i].Split('+')[1]));
            }
        }

        [Fact]
        public void BillIsSplitPerInsurerWithRunningNumbers()
        {
            var controller = new Controller();
            var main = (MainView)controller.CreateView(false);
            controller.CallHandler(EventType.ON_MSG, MSG.DTA_CREATE_BILL, null);

            Assert.Contains("als Echtdatei erfolgreich", main.messageBox.Text);
            // Files are grouped in one folder per institution number. Splitting on newline leaves
            // an empty last element after the final line end, hence aok.Length - 2 for the last
            // segment below.
            string[] aok = File.ReadAllText(Path.Combine(dir, "101575519", "ESOL0001")).Split('\n');
            Assert.StartsWith("UNB+UNOC:3+261234567+109905003+", aok[0]);
            AssertUntCounts(aok);
            // One GES line per group carries that group's totals.
            Assert.Contains("GES+00+451,00+451,00'", aok);
            Assert.Contains("GES+11+330,50+330,50'", aok);
            Assert.Contains("GES+51+120,50+120,50'", aok);
            // ZZL carries start and end date and time; this span crosses midnight, from 2200 on
            // one day to 0600 the next.
            Assert.Contains("ZZL+20260306+2200+20260307+0600++'", aok);
            Assert.Contains("ZZL+20260305+0900+20260305+1030++'", aok);
            Assert.Equal("UNZ+000002+00001'", aok[aok.Length - 2]);
            Assert.Contains("NAD+Weber+Klaus+19381130+Lindenallee 7+22301+Hamburg+'", File.ReadAllText(Path.Combine(dir, "104212505", "ESOL0001")));
            // An order file also exists under Versand, in a folder named by a different number
            // than the payload folders.
            Assert.True(File.Exists(Path.Combine(dir, "Versand", "109910002", "ESOL0001.AUF")));
            Assert.True(File.Exists(Path.Combine(dir, "104212505", "ESOL0001_Begleitzettel_Urbeleg.pdf")));
            Assert.Contains("Rechnungsnummer der Gesamtrechnung: 00001", File.ReadAllText(Path.Combine(dir, "101575519", "ESOL0001_Begleitzettel_Urbeleg.txt")));
            // the order file counts the payload's bytes, umlauts included
            string size = new FileInfo(Path.Combine(dir, "101575519", "ESOL0001")).Length.ToString("000000000000");
            Assert.Contains(size + size + "I8", File.ReadAllText(Path.Combine(dir, "101575519", "ESOL0001.AUF")));

            // A second run raises the number for 101575519 to 2 and writes ESOL0002 beside the
            // first files.
            controller.CallHandler(EventType.ON_MSG, MSG.DTA_CREATE_BILL, null);
            Assert.Equal(2, Running.Get("101575519").CurrentNumber);
            Assert.StartsWith("UNB+UNOC:3+261234567+109910002+", File.ReadAllText(Path.Combine(dir, "104212505", "ESOL0002")));
            Assert.Contains("+00002+O+", File.ReadAllText(Path.Combine(dir, "104212505", "ESOL0002")));
            main.Dispose();
        }

        [Fact]
        public void InvalidDataThrowsTheErrorListAndWritesNothing()
        {
            string bad = Path.Combine(dir, "bad.xml");
            // One birthday is removed and one start time set to 25:00, giving one missing value
            // and one invalid time.
            File.WriteAllText(bad, File.ReadAllText(EXAMPLE).Replace("<birthday>1944-07-15</birthday>", "").Replace("<start_time>10:00</start_time>", "<start_time>25:00</start_time>"));
            AppSettings.Set(AppSettings.DTA_LOAD_FILE, bad);
            var data = new XMLParser().createDataObject();
            data.ik_EM = "101575519";

            // Both patients' problems appear in the one exception message, each prefixed with the
            // patient's name.
            var e = Assert.Throws<NotValidValueException>(() => new FillDataO().createBill(data, false, new NumberBill { runningNumber = "1", transferNumber = "001" }));
            Assert.Contains("Schmidt, Anna: Der Wert verordnung.geburtsdatum fehlt.", e.Message);
            Assert.Contains("Weber, Klaus: Der Wert position.uhrzeit_ ist keine Uhrzeit HHMM (2500).", e.Message);

            // splitDataObject reports failure with false instead of throwing. It creates no
            // institution folder, writes the errors to a Log_DTA_ file and uses up no running
            // number.
            Assert.False(new FillDataO().splitDataObject(data));
            Assert.Empty(Directory.GetDirectories(dir));
            Assert.Contains("geburtsdatum fehlt", File.ReadAllText(Directory.GetFiles(dir, "Log_DTA_*.txt").Single()));
            Assert.Null(Running.Get("101575519"));
        }

        [Fact]
        public void PriceIndicatorComesFromTheActionTheSettingOrTheDefault()
        {
            // Positions across all prescriptions and services, in document order.
            var positions = new XMLParser().createDataObject().verordnungList.SelectMany(v => v.leistungenList).SelectMany(l => l.positionenList);
            // With the setting empty, the positions take 04100 while the third keeps its own
            // 05100.
            Assert.Equal(new[] { "04100", "04100", "05100", "04100" }, positions.Select(p => p.tarifkennzeichen));

            // A setting replaces that fallback but still not the third position's own value.
            AppSettings.Set(AppSettings.DTA_PRICE_INDICATOR, "06200");
            positions = new XMLParser().createDataObject().verordnungList.SelectMany(v => v.leistungenList).SelectMany(l => l.positionenList);
            Assert.Equal(new[] { "06200", "06200", "05100", "06200" }, positions.Select(p => p.tarifkennzeichen));
        }
    }
}
