/*
 * Searches the receiving-office INI file for two sections, one matching a local IK and one
 * matching a general IK. The file's encoding is detected first and passed to each Annahmestelle,
 * so its values can be re-encoded. EffectiveAnnahmestelle prefers the local match.
 */
using IniParser;
using System;
using System.IO;
using System.Text;

namespace mivovel
{
    class AnnahmestelleChecker
    {
        private static String INI_FILE_PATH = @"c:\dakotale\System\Annahmest.ini";

        public readonly Annahmestelle AnnahmeLocal;
        public readonly Annahmestelle AnnahmeGeneral;

        public AnnahmestelleChecker(string ikAnnahmeLocal, string ikAnnahmeGeneral)
        {
            Encoding fileEncoding;

            var parser = new IniParser.FileIniDataParser();

            // The third argument turns on byte-order-mark detection; without a mark, the reader
            // falls back to Encoding.Default.
            using (StreamReader sr = new StreamReader(INI_FILE_PATH, Encoding.Default, true))
            {
                // reads at least four bytes of data and detects the Unicode encoding based the byte-order mark or a null character is encountered
                sr.Peek();
                // This is read after Peek, so it reflects the detected encoding rather than the
                // fallback.
                fileEncoding = sr.CurrentEncoding;

                IniParser.Model.IniData parsedData = parser.ReadData(sr);

                foreach (var sectionData in parsedData.Sections)
                {
                    // The loop stops early once both are found; until then, a later section with
                    // the same IK overwrites an earlier one.
                    if (this.AnnahmeLocal != null && this.AnnahmeGeneral != null)
                    {
                        return;
                    }

                    var annahmestelle = new Annahmestelle(sectionData, fileEncoding);

                    if (annahmestelle.IK == null)
                    {
                        continue;
                    }

                    // The local IK is tested first, so if both arguments are equal, only
                    // AnnahmeLocal is ever set.
                    if (annahmestelle.IK.Equals(ikAnnahmeLocal))
                    {
                        this.AnnahmeLocal = annahmestelle;
                    }
                    else if (annahmestelle.IK.Equals(ikAnnahmeGeneral))
                    {
                        this.AnnahmeGeneral = annahmestelle;
                    }
                }
            }
        }

        /// <summary>
        /// This is null when neither IK was found in the file.
        /// </summary>
        public Annahmestelle EffectiveAnnahmestelle => this.AnnahmeLocal ?? this.AnnahmeGeneral;
    }
}
