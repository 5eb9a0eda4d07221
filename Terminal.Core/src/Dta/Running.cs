/*
 * Stores one running number per institution in the dta_running table, keyed by institution id.
 * Instances are written with Save, read back singly with Get or all at once with All, and the
 * table is emptied with Clear.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Terminal.Core.Dta
{
    public class Running
    {
        static readonly string TABLE_NAME = "dta_running";

        public string Institution { get; set; }
        public int CurrentNumber { get; set; }

        /// <summary>
        /// Creates the table before the class is first used.
        /// </summary>
        static Running()
        {
            Db.Exec("create table if not exists dta_running (institution_id text not null primary key, current_number integer not null)");
        }

        /// <summary>
        /// Writes this institution's row with its current number through Db.Save.
        /// </summary>
        public void Save()
        {
            Db.Save(TABLE_NAME, new Dictionary<string, dynamic>() {
                { "institution_id", Institution },
                { "current_number", CurrentNumber}
            });
        }

        public static List<Running> All()
        {
            var res = new List<Running>();
            foreach (var data in Db.Find(TABLE_NAME))
            {
                res.Add(FromDb(data));
            }
            return res;
        }

        /// <summary>
        /// Returns null when the institution has no row, so callers must handle the first use of an
        /// institution.
        /// </summary>
        public static Running Get(string institution)
        {
            var data = Db.FindFirst(TABLE_NAME, "institution_id = @id", new Dictionary<string, dynamic>() {
                { "id", institution }
            });
            if (data == null)
                return null;
            return FromDb(data);
        }

        /// <summary>
        /// The stored integer is converted with Convert.ToInt32, since the value the Db layer
        /// returns may not be an int.
        /// </summary>
        static Running FromDb(Dictionary<string, dynamic> data)
        {
            return new Running()
            {
                Institution = data["institution_id"],
                CurrentNumber = Convert.ToInt32(data["current_number"])
            };
        }

        /// <summary>
        /// Removes every institution's row.
        /// </summary>
        public static void Clear()
        {
            Db.Exec("delete from " + TABLE_NAME);
        }
    }
}
