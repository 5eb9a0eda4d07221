/*
 * Drives the card-reading path end to end. Read points CTAPI_CARDS at a folder of card files,
 * sends EGK_GET_DATA through a fresh Controller and returns the text that lands in the main view's
 * message box. The tests compare those records field by field and check that a missing EGK_PORT_ID
 * is stored as 1 after a read, while port 7 yields the read-failure message. They also build a
 * gzip-packed card file by hand, and parse a raw KvkResult to check text conversion and empty
 * fields.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using mivovel;
using Terminal.Core;
using Xunit;

namespace Terminal.Tests
{
    public class CardTests
    {
        /// <summary>
        /// The variable is set before the Controller is built and before the message is sent. The
        /// view is disposed only after its text is copied, and every call builds its own controller
        /// and window.
        /// </summary>
        static string Read(string cards)
        {
            Environment.SetEnvironmentVariable("CTAPI_CARDS", cards);
            var controller = new Controller();
            var main = (MainView)controller.CreateView(false);
            controller.CallHandler(EventType.ON_MSG, MSG.EGK_GET_DATA, null);
            string text = main.messageBox.Text;
            main.Dispose();
            return text;
        }

        static byte[] Gzip(string xml)
        {
            var memory = new MemoryStream();
            // The GZipStream must be disposed before ToArray, since only then are the last
            // compressed block and trailer written to memory; ToArray still works on the closed
            // MemoryStream.
            using (var zip = new GZipStream(memory, CompressionMode.Compress))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(xml);
                zip.Write(bytes, 0, bytes.Length);
            }
            return memory.ToArray();
        }

        [Fact]
        public void KvkAndEgkRecordsReachTheController()
        {
            // With the port setting gone, the read below must store port 1 itself, which the first
            // assertion checks.
            Db.Exec("delete from settings where id = 'EGK_PORT_ID'");

            // Splitting on every line-end form with empty entries removed gives one record per
            // card plus the closing notice, whatever line ends the view uses.
            string[] lines = Read(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cards")).Split(new[] { Environment.NewLine, "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);

            Assert.Equal(1, AppSettings.Get<int>(AppSettings.EGK_PORT_ID));
            // The reading date is today's, so the expected text is built at run time.
            Assert.Equal("AOK Nordwest, 3171001, 1234567890, 31701, 1000, 1, Dr., Jörg, , Müller-Lüdenscheid, 01021960, Hauptstraße 5, D, 44137, Dortmund, 1229, "
                + DateTime.Now.ToString("ddMMyyyy") + ", ", lines[0]);
            Assert.Equal("AOK Nordost, 109519005, X110452357, 72, 1, 1, Prof., Anna,  von, Schröder, 19851207, Invalidenstraße 42, D, 10115, Berlin, 20291231, 4, 00", lines[1]);
            Assert.Equal("Keine weitere Kartendaten gefunden", lines[2]);

            // Port 7 is expected to make reading fail. The setting is put back to 1 afterwards so
            // that later reads work again.
            AppSettings.Set(AppSettings.EGK_PORT_ID, 7);
            Assert.Equal("Karte konnte nicht eingelesen werden.", Read(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cards")).Trim());
            AppSettings.Set(AppSettings.EGK_PORT_ID, 1);
        }

        [Fact]
        public void EgkWithAPostfachAddressAndNoStatusVdAfterACardWithOne()
        {
            byte[] pd = Gzip("<PD xmlns='http://ws.gematik.de/fa/vsdm/vsd/v5.1'><Versicherter><Versicherten_ID>Y1</Versicherten_ID><Person><Vorname>Ute</Vorname><Nachname>Post</Nachname>" +
                "<PostfachAdresse><Postleitzahl>20001</Postleitzahl><Ort>Hamburg</Ort><Postfach>1234</Postfach><Land><Wohnsitzlaendercode>D</Wohnsitzlaendercode></Land></PostfachAdresse></Person></Versicherter></PD>");
            byte[] vd = Gzip("<VD><Versicherter><Versicherungsschutz><Kostentraeger><Kostentraegerkennung>101</Kostentraegerkennung><Name>BKK</Name></Kostentraeger></Versicherungsschutz></Versicherter></VD>");
            var card = new MemoryStream();
            // Five header bytes: 0x81, then pd.Length + 2 and pd.Length, each written high byte
            // first. For a 300-byte pd that gives 0x01 0x2E, then 0x01 0x2C.
            card.Write(new byte[] { 0x81, (byte)((pd.Length + 2) >> 8), (byte)(pd.Length + 2), (byte)(pd.Length >> 8), (byte)pd.Length }, 0, 5);
            card.Write(pd, 0, pd.Length);
            // Eleven header bytes, with vd.Length + 8 and vd.Length + 7 written high byte first in
            // the same way.
            card.Write(new byte[] { 0x82, (byte)((vd.Length + 8) >> 8), (byte)(vd.Length + 8), 0, 8, (byte)((vd.Length + 7) >> 8), (byte)(vd.Length + 7), 0, 0, 0, 0 }, 0, 11);
            card.Write(vd, 0, vd.Length);
            string dir = Path.Combine(Path.GetTempPath(), "cards-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Named 01-egk.egk so it is expected as records[0], ahead of postfach.egk; a card with
            // the trailing values is read before one without them.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cards", "02-egk.egk"), Path.Combine(dir, "01-egk.egk"));
            File.WriteAllBytes(Path.Combine(dir, "postfach.egk"), card.ToArray());
            AppSettings.Set(AppSettings.EGK_PORT_ID, 1);

            string[] records = Read(dir).Split(new[] { "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);

            Assert.EndsWith(", 4, 00", records[0]);
            // The trailing fields stay empty, so nothing from the first card carries into the
            // second. The Postfach number is shown in the street field.
            Assert.Equal("BKK, 101, Y1, , , , , Ute,  , Post, , Postfach: 1234, D, 20001, Hamburg, ,  ,  ", records[1]);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void KvkTextIsDin66003AndMissingFieldsStayEmpty()
        {
            byte[] name = Encoding.ASCII.GetBytes("[\\]{|}~@");
            byte[] street = Encoding.ASCII.GetBytes(new string('x', 130));
            // The total length byte is 2 + 8 + 3 + 130 = 143. Only a name and a street are given,
            // so every other field must come back empty.
            var data = new byte[] { 0x60, 0x81, (byte)(2 + name.Length + 3 + street.Length), 0x87, (byte)name.Length }
                .Concat(name).Concat(new byte[] { 0x89, 0x81, (byte)street.Length }).Concat(street).ToArray();

            var kvk = new KvkResult(data);

            // Each of the eight ASCII characters maps to the letter at the same position, as DIN
            // 66003 places them.
            Assert.Equal("ÄÖÜäöüß§", kvk.FamilienName);
            // All 130 characters arrive, so the longer length field is read whole.
            Assert.Equal(130, kvk.StraßenName_HausNummer.Length);
            Assert.Equal("", kvk.VorName);
            Assert.Equal("", kvk.ZulassungsNummer);
            // A reading date absent from the data is filled with today's.
            Assert.Equal(DateTime.Now.ToString("ddMMyyyy"), kvk.EinleseDatum);
        }
    }
}
