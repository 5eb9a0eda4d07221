/*
 * Loads one receiving office's IK, name, street, postcode and city from a parsed INI section and
 * offers them as read-only properties. Each value is read once in the constructor through GetData,
 * which re-encodes it to UTF-8 when the file was detected with another encoding. Address then
 * builds a printable block from those values.
 */
using IniParser;
using IniParser.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace mivovel
{
    class Annahmestelle
    {
        private SectionData sectionData;
        private Encoding fileEncoding;

        public string IK { get; }
        public string Name { get; }
        public string Street { get; }
        public string Zip { get; }
        public string City { get; }

        public Annahmestelle(SectionData sectionData, Encoding fileEncoding)
        {
            this.sectionData = sectionData;
            this.fileEncoding = fileEncoding;

            this.IK = GetData("IK");
            this.Name = GetData("NAME");
            this.Street = GetData("STRASSE");
            this.Zip = GetData("PLZ");
            this.City = GetData("ORT");
        }

        /// <summary>
        /// Get ini data from <see cref="sectionData"/> and convert to UTF-8.
        /// </summary>
        /// <param name="key">For example "IK", "NAME". ...</param>
        /// <returns>String with UTF-8.</returns>
        private string GetData(string key)
        {
            // A missing key gives null through the null-conditional, and an empty value is
            // returned as it is, without conversion.
            var data = this.sectionData.Keys.GetKeyData(key)?.Value;

            if (!string.IsNullOrEmpty(data))
            {
                // The string is encoded with the file's encoding, the bytes are converted to
                // UTF-8, and the result is decoded back into a string.
                if (this.fileEncoding != Encoding.UTF8)
                {
                    // convert from fileEncoding to UTF-8
                    var fileEncodingData = this.fileEncoding.GetBytes(data);
                    var utf8EncodingData = Encoding.Convert(this.fileEncoding, Encoding.UTF8, fileEncodingData);
                    data = Encoding.UTF8.GetString(utf8EncodingData);
                }
            }
            
            return data;
        }

        /// <summary>
        /// Empty parts are dropped at both levels, so Street "Hauptstr. 1", Zip "12345", City null
        /// gives "Hauptstr. 1" and "12345" on separate lines. If every part is empty, the result is
        /// an empty string.
        /// </summary>
        public string Address
        {
            get
            {
                var zipCityParts = new List<string> { this.Zip, this.City };
                var zipCity = string.Join(" ", zipCityParts.Where(x => !string.IsNullOrEmpty(x)).ToArray());

                var addressParts = new List<string> { this.Street, zipCity };
                return String.Join(Environment.NewLine, addressParts.Where(x => !string.IsNullOrEmpty(x)).ToArray());
            }
        }

    }
}
