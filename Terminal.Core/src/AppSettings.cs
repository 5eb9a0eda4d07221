/*
 * Keeps application settings as key/value rows in a settings table through the Db helper and
 * supplies typed reads with fallback values. Set writes a key and value, and Get reads the row
 * back, converting it with Convert.ChangeType to the requested type. When no stored value exists,
 * Get uses the caller's default, and falls back to the built-in DEFAULTS table when the caller
 * gave none. The static constructor creates the table, so the class can be used without any setup
 * call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Terminal.Core
{
    /**
	 * Array based key/value store, values are convertet to string and saved in the database
	 */
    public class AppSettings
    {
        public static readonly string LICENSE = "LICENSE";
        public static readonly string CLIENT_ID = "CLIENT_ID";
        public static readonly string CRYPTO_STRING = "CRYPTO_STRING";
        public static readonly string UPDATE_DIR = "UPDATE_DIR";
        public static readonly string DTA_SAVE_DIR = "DTA_SAVE_DIR";
        public static readonly string DTA_LOAD_FILE = "DTA_LOAD_FILE";
        public static readonly string DAKOTA_RESTORE_DIR = "DAKOTA_RESTORE_DIR";
        public static readonly string DTA_STATUS = "DTA_STATUS";
        public static readonly string DTA_PRICE_INDICATOR = "DTA_PRICE_INDICATOR";
        public static readonly string DAKOTA_MASTER_DATA_UPDATE_LAST_ALERT_DATE = "DAKOTA_MASTER_DATA_UPDATE_LAST_ALERT_DATE";
        public static readonly string EGK_PATH = "EGK_PATH";
        public static readonly string EGK_PORT_ID = "EGK_PORT_ID";
        public static readonly string GDT_LICENSE = "GDT_LICENSE";
        public static readonly string GDT_DEVICE = "GDT_DEVICE";
        public static readonly string GDT_HASH = "GDT_HASH";
        public static readonly string GDT_INPUT_FILE_PATH = "GDT_INPUT_FILE_PATH";
        public static readonly string GDT_OUTPUT_FILE_PATH = "GDT_OUTPUT_FILE_PATH";
        public static readonly string GDT_NAME_TERM = "GDT_NAME_TERM";
        public static readonly string GDT_NAME_APP = "GDT_NAME_APP";
        public static readonly string GDT_RETURN_CODE = "GDT_RETURN_CODE";
        public static readonly string GDT_PATH_SERVER = "GDT_PATH_SERVER";
        public static readonly string BDT_INPUT_PATH = "BDT_INPUT_PATH";
        public static readonly string BDT_OUTPUT_PATH = "BDT_OUTPUT_PATH";

        // Default data if not set
        static readonly Dictionary<string, object> DEFAULTS = new Dictionary<string, object>() {
            { EGK_PORT_ID, -1 },
            { GDT_LICENSE, String.Empty },
            { GDT_DEVICE, String.Empty },
            { GDT_HASH, String.Empty},
            { GDT_PATH_SERVER, "https://www.service-host.example/app/webservice/serve.php" },
            { DAKOTA_MASTER_DATA_UPDATE_LAST_ALERT_DATE, new DateTime(1990, 01, 01) },
            { GDT_RETURN_CODE, "dravavik" },
            { DTA_STATUS, 2 }
        };

        /// <summary>
        /// Runs once before the class is first used, so the table exists before IsEmpty, Get or Set
        /// query it.
        /// </summary>
        static AppSettings()
        {
            Db.Exec("create table if not exists settings (id text not null primary key, value text)");
        }

        /// <summary>
        /// Counts stored rows only, so values that come from DEFAULTS alone leave this true.
        /// </summary>
        public static bool IsEmpty()
        {
            return Db.Count("settings") == 0;
        }

        /// <summary>
        /// A null default makes the string overload fall through to DEFAULTS; for example, an unset
        /// GDT_LICENSE returns String.Empty.
        /// </summary>
        public static string Get(string key, string defaultIfNull = null)
        {
            return Get<string>(key, defaultIfNull);
        }

        /// <summary>
        /// A default equal to default(T) counts as "not given", so Get&lt;int&gt;(EGK_PORT_ID, 0)
        /// with no row still returns -1 from DEFAULTS. Get&lt;int&gt;("X", 5) with no row returns
        /// 5. A stored value that cannot convert to T makes Convert.ChangeType throw.
        /// </summary>
        public static T Get<T>(string key, T defaultIfNull = default(T))
        {
            var data = Db.FindFirst("settings", "id = @id", new Dictionary<string, dynamic>() {
                { "id", key}
            });
            if (data != null && data["value"] != null)
                return (T)Convert.ChangeType(data["value"], typeof(T));
            else if (EqualityComparer<T>.Default.Equals(defaultIfNull, default(T)))
                return GetDefault<T>(key);
            else
                return defaultIfNull;
        }

        public static String GetDefault(string key)
        {
            return GetDefault<string>(key);
        }

        /// <summary>
        /// Converts the stored default to T, so GetDefault&lt;string&gt;(DTA_STATUS) yields "2".
        /// Asking for a type the default cannot convert to throws.
        /// </summary>
        public static T GetDefault<T>(string key)
        {
            if (!DEFAULTS.ContainsKey(key))
                return default(T);
            return (T)Convert.ChangeType(DEFAULTS[key], typeof(T));
        }

        /// <summary>
        /// The value goes to Db.Save as an object. Only types that Get&lt;T&gt; can later convert
        /// with Convert.ChangeType read back cleanly.
        /// </summary>
        public static void Set(string key, Object value)
        {
            Db.Save("settings", new Dictionary<string, dynamic>() {
                { "id", key },
                { "value", value }
            });
        }
    }
}
