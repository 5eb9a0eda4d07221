/*
 * Parses a KVK data block into string properties. The constructor walks the TLV fields inside an
 * outer 0x60 tag into a dictionary keyed by tag byte, decoding each value as ASCII and mapping DIN
 * 66003 characters to German letters, then takes each property from its tag. Data that is shorter
 * than two bytes or does not start with 0x60 leaves every card field empty. EinleseDatum comes
 * from the local clock, not from the card.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace mivovel
{
    /// <summary>
    /// The data of a KVK (Krankenversichertenkarte): BER-TLV inside the application tag 0x60, the
    /// text in DIN 66003 (German 7-bit). What is not on the card stays empty.
    /// </summary>
    class KvkResult
    {
        private static String TAG = typeof(KvkResult).Name;

        // DIN 66003 puts the umlauts, ß and § where ASCII has [ \ ] { | } ~ @
        private const string DIN_66003 = "[\\]{|}~@";
        /// <summary>
        /// Paired by position with DIN_66003: '[' becomes 'Ä', '\' becomes 'Ö', and so on up to '@'
        /// becoming '§'; both strings must keep the same length and order.
        /// </summary>
        private const string GERMAN = "ÄÖÜäöüß§";

        public string KrankenKassenName { get; private set; }
        public string KrankenKassenNummer { get; private set; }
        public string VertragskassenNummer { get; private set; }
        public string VersichertenNummer { get; private set; }
        public string VersichertenStatus { get; private set; }
        public string StatusErgänzung { get; private set; }
        public string Titel { get; private set; }
        public string VorName { get; private set; }
        public string NamensZusatz_VorsatzWort { get; private set; }
        public string FamilienName { get; private set; }
        public string GeburtsDatum { get; private set; }
        public string StraßenName_HausNummer { get; private set; }
        public string WohnsitzLänderCode { get; private set; }
        public string Postleitzahl { get; private set; }
        public string OrtsName { get; private set; }
        public string GültigkeitsDatum { get; private set; }
        public string EinleseDatum { get; private set; }
        public string ZulassungsNummer { get; private set; }

        public KvkResult(byte[] data)
        {
            Dictionary<int, string> fields = new Dictionary<int, string>();
            int pos = 0;
            if (data.Length > 1 && data[0] == 0x60)
            {
                pos = 1;
                // end is where the outer value ends: 0x60 0x05 followed by five bytes gives pos 2
                // and end 7.
                int end = ReadLength(data, ref pos) + pos;
                // Stops at the outer length or at the end of the array, whichever comes first; a
                // repeated tag overwrites the earlier value.
                while (pos < end && pos < data.Length)
                {
                    int tag = data[pos++];
                    int length = ReadLength(data, ref pos);
                    // The value is clipped to the bytes actually present, while pos still advances
                    // by the full stated length, which ends the loop if it runs past the data.
                    fields[tag] = Decode(data, pos, Math.Min(length, data.Length - pos));
                    pos += length;
                }
            }

            KrankenKassenName = Field(fields, 0x80);
            KrankenKassenNummer = Field(fields, 0x81);
            VertragskassenNummer = Field(fields, 0x8F);
            VersichertenNummer = Field(fields, 0x82);
            VersichertenStatus = Field(fields, 0x83);
            StatusErgänzung = Field(fields, 0x90);
            Titel = Field(fields, 0x84);
            VorName = Field(fields, 0x85);
            NamensZusatz_VorsatzWort = Field(fields, 0x86);
            FamilienName = Field(fields, 0x87);
            GeburtsDatum = Field(fields, 0x88);
            StraßenName_HausNummer = Field(fields, 0x89);
            WohnsitzLänderCode = Field(fields, 0x8A);
            Postleitzahl = Field(fields, 0x8B);
            OrtsName = Field(fields, 0x8C);
            GültigkeitsDatum = Field(fields, 0x8D);
            // Read date as ddMMyyyy from the local clock at the moment of parsing.
            EinleseDatum = DateTime.Now.ToString("ddMMyyyy");
            ZulassungsNummer = "";
        }

        /// <summary>
        /// BER length: one byte below 0x80, else 0x81 or 0x82 and one or two length bytes.
        /// </summary>
        private static int ReadLength(byte[] data, ref int pos)
        {
            int length = data[pos++];
            // Above 0x80 the low bits count the length bytes that follow: 0x82 0x01 0x10 gives
            // (0x01 << 8) | 0x10 = 272; a lower byte is the length itself.
            if (length > 0x80)
            {
                int count = length - 0x80;
                length = 0;
                for (int i = 0; i < count; i++)
                {
                    length = (length << 8) | data[pos++];
                }
            }
            return length;
        }

        private static string Decode(byte[] data, int pos, int length)
        {
            StringBuilder text = new StringBuilder(Encoding.ASCII.GetString(data, pos, length));
            for (int i = 0; i < DIN_66003.Length; i++)
            {
                // Replacing after ASCII decoding works because ASCII keeps these eight characters
                // unchanged; bytes above 0x7F have already become '?'.
                text.Replace(DIN_66003[i], GERMAN[i]);
            }
            return text.ToString();
        }

        private static string Field(Dictionary<int, string> fields, int tag)
        {
            string value;
            // A tag that is not on the card gives an empty string, never null.
            return fields.TryGetValue(tag, out value) ? value : "";
        }
    }
}
