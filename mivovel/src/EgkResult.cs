/*
 * Decodes the two files read from an eGK into nested read-only objects. The constructor cuts the
 * compressed XML out of each byte array using the big-endian length or offsets in its first bytes,
 * gunzips it and loads it as an XElement. Each nested class takes the element found for it and
 * fills its properties through Find and Text, which search all descendants by local name. A
 * missing element gives null, which Find passes on and Text turns into an empty string, so every
 * object in the tree exists and every string is non-null.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace mivovel
{
    /// <summary>
    /// The insurance data of an eGK: EF.PD (a 2-byte big-endian length, then gzip of the
    /// PersoenlicheVersichertendaten XML) and EF.VD (four 2-byte offsets: start and end of VD and
    /// of GVD; the VD bytes are gzip of the AllgemeineVersicherungsdaten XML). The XML is read by
    /// the elements' local names, so every schema version reads alike; what is missing stays empty.
    /// </summary>
    class EgkResult
    {
        private static String TAG = typeof(EgkResult).Name;

        public PersoenlicheVersichertendatenXml PersoenlicheVersichertendaten { get; private set; }
        public AllgemeineVersicherungsdatenXml AllgemeineVersicherungsdaten { get; private set; }

        public EgkResult(byte[] pd, byte[] vd)
        {
            int pdLength = (pd[0] << 8) | pd[1];
            PersoenlicheVersichertendaten = new PersoenlicheVersichertendatenXml(Unzip(pd, 2, pdLength));

            int vdStart = (vd[0] << 8) | vd[1];
            int vdEnd = (vd[2] << 8) | vd[3];
            // The end offset is inclusive, hence the +1: start 0x0008 and end 0x012C give 300 − 8
            // + 1 = 293 bytes, indexes 8 to 300. The GVD offsets in bytes 4 to 7 are not read.
            AllgemeineVersicherungsdaten = new AllgemeineVersicherungsdatenXml(Unzip(vd, vdStart, vdEnd - vdStart + 1));
        }

        private static XElement Unzip(byte[] data, int start, int length)
        {
            // The MemoryStream reads the slice in place, and disposing the GZipStream closes it
            // too; XElement.Load has read the whole document before that happens.
            using (GZipStream zip = new GZipStream(new MemoryStream(data, start, length), CompressionMode.Decompress))
            {
                return XElement.Load(zip);
            }
        }

        /// <summary>
        /// The first element below parent with the local name, or null.
        /// </summary>
        private static XElement Find(XElement parent, string name)
        {
            // Descendants searches at any depth in document order, so the first match may sit
            // inside a nested element rather than a direct child, and parent itself never matches.
            // Comparing LocalName lets elements match whatever namespace the document uses.
            return parent == null ? null : parent.Descendants().FirstOrDefault(e => e.Name.LocalName == name);
        }

        private static string Text(XElement parent, string name)
        {
            XElement element = Find(parent, name);
            // Value joins the text of all descendant elements, so an element with children gives
            // their text run together, then trimmed.
            return element == null ? "" : element.Value.Trim();
        }

        #region PersoenlicheVersichertendaten
        public class PersoenlicheVersichertendatenXml
        {
            public VersicherterPd Versicherter { get; private set; }

            public PersoenlicheVersichertendatenXml(XElement root)
            {
                Versicherter = new VersicherterPd(Find(root, "Versicherter"));
            }
        }

        public class VersicherterPd
        {
            public string Versicherten_ID { get; private set; }
            public PersonXml Person { get; private set; }

            public VersicherterPd(XElement element)
            {
                Versicherten_ID = Text(element, "Versicherten_ID");
                // Person is searched only under the Versicherter element, not the whole document.
                Person = new PersonXml(Find(element, "Person"));
            }
        }

        public class PersonXml
        {
            public string Titel { get; private set; }
            public string Vorname { get; private set; }
            public string Namenszusatz { get; private set; }
            public string Vorsatzwort { get; private set; }
            public string Nachname { get; private set; }
            public string Geburtsdatum { get; private set; }
            public AdresseXml StrassenAdresse { get; private set; }
            public AdresseXml PostfachAdresse { get; private set; }

            public PersonXml(XElement element)
            {
                Titel = Text(element, "Titel");
                Vorname = Text(element, "Vorname");
                Namenszusatz = Text(element, "Namenszusatz");
                Vorsatzwort = Text(element, "Vorsatzwort");
                Nachname = Text(element, "Nachname");
                Geburtsdatum = Text(element, "Geburtsdatum");
                StrassenAdresse = new AdresseXml(Find(element, "StrassenAdresse"));
                // Both address objects are always built; without a PostfachAdresse element every
                // field of it is an empty string.
                PostfachAdresse = new AdresseXml(Find(element, "PostfachAdresse"));
            }
        }

        public class AdresseXml
        {
            public string Strasse { get; private set; }
            public string Hausnummer { get; private set; }
            public string Postfach { get; private set; }
            public string Postleitzahl { get; private set; }
            public string Ort { get; private set; }
            public LandXml Land { get; private set; }

            public AdresseXml(XElement element)
            {
                Strasse = Text(element, "Strasse");
                Hausnummer = Text(element, "Hausnummer");
                Postfach = Text(element, "Postfach");
                Postleitzahl = Text(element, "Postleitzahl");
                Ort = Text(element, "Ort");
                // Wohnsitzlaendercode is searched below the address element at whatever depth it
                // sits.
                Land = new LandXml { Wohnsitzlaendercode = Text(element, "Wohnsitzlaendercode") };
            }
        }

        public class LandXml
        {
            public string Wohnsitzlaendercode { get; set; }
        }
        #endregion

        #region AllgemeineVersicherungsdaten
        public class AllgemeineVersicherungsdatenXml
        {
            public VersicherterVd Versicherter { get; private set; }

            public AllgemeineVersicherungsdatenXml(XElement root)
            {
                Versicherter = new VersicherterVd(Find(root, "Versicherter"));
            }
        }

        public class VersicherterVd
        {
            public VersicherungsschutzXml Versicherungsschutz { get; private set; }
            public ZusatzinfosXml Zusatzinfos { get; private set; }

            public VersicherterVd(XElement element)
            {
                Versicherungsschutz = new VersicherungsschutzXml(Find(element, "Versicherungsschutz"));
                Zusatzinfos = new ZusatzinfosXml(Find(element, "Zusatzinfos"));
            }
        }

        public class VersicherungsschutzXml
        {
            public string Ende { get; private set; }
            public KostentraegerXml Kostentraeger { get; private set; }

            public VersicherungsschutzXml(XElement element)
            {
                Ende = Text(element, "Ende");
                XElement kostentraeger = Find(element, "Kostentraeger");
                // Name is the first descendant with that local name anywhere inside the first
                // Kostentraeger element; if there is no Kostentraeger, both values are empty.
                Kostentraeger = new KostentraegerXml { Name = Text(kostentraeger, "Name"), Kostentraegerkennung = Text(kostentraeger, "Kostentraegerkennung") };
            }
        }

        public class KostentraegerXml
        {
            public string Name { get; set; }
            public string Kostentraegerkennung { get; set; }
        }

        public class ZusatzinfosXml
        {
            public GkvXml GKV { get; private set; }

            public ZusatzinfosXml(XElement element)
            {
                // The GKV data is read from an element named ZusatzinfosGKV found anywhere under
                // Zusatzinfos.
                GKV = new GkvXml(Find(element, "ZusatzinfosGKV"));
            }
        }

        public class GkvXml
        {
            public string Versichertenstatus_RSA { get; private set; }
            public string Rechtskreis { get; private set; }
            public AbrechnungGkvXml Zusatzinfos_Abrechnung_GKV { get; private set; }

            public GkvXml(XElement element)
            {
                Versichertenstatus_RSA = Text(element, "Versichertenstatus_RSA");
                Rechtskreis = Text(element, "Rechtskreis");
                // WOP is looked up below the ZusatzinfosGKV element itself, at any depth, and
                // wrapped in its own object.
                Zusatzinfos_Abrechnung_GKV = new AbrechnungGkvXml { WOP = Text(element, "WOP") };
            }
        }

        public class AbrechnungGkvXml
        {
            public string WOP { get; set; }
        }
        #endregion
    }
}
