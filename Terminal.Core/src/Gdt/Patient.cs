/*
 * Persists patient contract records in the gdt_patient table, keyed by epid, with every date
 * stored as text in DATE_FORMAT. ToDb turns a Patient into a column dictionary for Save and
 * SaveAll, and FromDb reverses this for Get and All. The two optional display dates travel through
 * FormatDate and ParseDate, so a missing value is kept as null in both directions. The static
 * constructor creates the table before first use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Terminal.Core.Gdt
{
    public class Patient
    {
        /// <summary>
        /// Two-digit day and month and a four-digit year, separated by dots. This format is used
        /// for both writing and parsing, so stored text must match it exactly.
        /// </summary>
        static readonly string DATE_FORMAT = "dd.MM.yyyy";
        static readonly string TABLE_NAME = "gdt_patient";

        public string Epid { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public DateTime Since { get; set; }
        public DateTime End { get; set; }

        // Referenzdatum um die Vertragszeiten bei Bedarf anders anzuzeigen
        // null if not set
        public DateTime? SinceCheat { get; set; }
        /// <summary>
        /// Same null semantics as SinceCheat, stored in the nullable end_cheat column.
        /// </summary>
        public DateTime? EndCheat { get; set; }

        static Patient()
        {
            Db.Exec("create table if not exists " + TABLE_NAME + " (epid text not null primary key, since text not null, end text not null, firstname text not null, lastname text not null, since_cheat text, end_cheat text)");
        }

        public static List<Patient> All()
        {
            var res = new List<Patient>();
            foreach (var data in Db.Find(TABLE_NAME))
            {
                res.Add(FromDb(data));
            }
            return res;
        }

        /// <summary>
        /// Returns null when no row has this epid.
        /// </summary>
        public static Patient Get(string epid)
        {
            var data = Db.FindFirst(TABLE_NAME, "epid = @epid", new Dictionary<string, dynamic>() {
                { "epid", epid }
            });
            if (data == null)
                return null;
            return FromDb(data);
        }

        /// <summary>
        /// Since and End use ParseExact and throw on text not in DATE_FORMAT. The cheat columns go
        /// through ParseDate, so empty or mismatched text becomes null instead.
        /// </summary>
        static Patient FromDb(Dictionary<string, dynamic> data)
        {
            return new Patient()
            {
                Epid = data["epid"],
                FirstName = data["firstname"],
                LastName = data["lastname"],
                Since = DateTime.ParseExact(data["since"], DATE_FORMAT, null),
                End = DateTime.ParseExact(data["end"], DATE_FORMAT, null),
                SinceCheat = ParseDate(Convert.ToString(data["since_cheat"])),
                EndCheat = ParseDate(Convert.ToString(data["end_cheat"]))
            };
        }

        /// <summary>
        /// Converts every patient first and hands the whole list to Db.Save in one call.
        /// </summary>
        public static void SaveAll(List<Patient> patients)
        {
            var data = new List<Dictionary<string, dynamic>>();
            foreach (var patient in patients)
                data.Add(ToDb(patient));
            Db.Save(TABLE_NAME, data);
        }

        public void Save()
        {
            Db.Save(TABLE_NAME, ToDb(this));
        }

        public static bool IsEmpty()
        {
            return Db.Count(TABLE_NAME) == 0;
        }

        /// <summary>
        /// Since and End are non-nullable, so FormatDate always returns text for them. A null cheat
        /// date becomes a null column value.
        /// </summary>
        static Dictionary<string, dynamic> ToDb(Patient patient)
        {
            var data = new Dictionary<string, dynamic>() {
                { "epid", patient.Epid },
                { "firstname", patient.FirstName },
                { "lastname", patient.LastName },
                { "since", FormatDate(patient.Since) },
                { "end", FormatDate(patient.End) },
                { "since_cheat", FormatDate(patient.SinceCheat) },
                { "end_cheat", FormatDate(patient.EndCheat) }
            };
            return data;
        }

        /// <summary>
        /// Returns null instead of throwing when the text does not match DATE_FORMAT.
        /// </summary>
        static DateTime? ParseDate(string text)
        {
            DateTime dateTime;
            if (DateTime.TryParseExact(text, DATE_FORMAT, null, DateTimeStyles.None, out dateTime))
                return dateTime;
            else
                return null;
        }

        public static string FormatDate(DateTime? date)
        {
            if (date == null)
                return null;
            return ((DateTime)date).ToString(DATE_FORMAT);
        }
    }
}
