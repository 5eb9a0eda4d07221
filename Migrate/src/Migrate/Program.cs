using System;
using System.IO;
using System.Diagnostics;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Xml;
using Terminal.Core;
using Microsoft.Win32;
using System.Data.SQLite;
using IWshRuntimeLibrary;

namespace Migrate
{
    class Program
    {
        /// <summary>
        /// Set from the owner's "Local AppData" shell folder; MigrateSettings searches for the old
        /// config beneath it.
        /// </summary>
        static string localApplicationData;
        /// <summary>
        /// Set from the owner's "AppData" shell folder; MigrateRunningNumbers looks here before the
        /// executable folder.
        /// </summary>
        static string applicationData;
        /// <summary>
        /// Folder of the shortcut's target executable; it holds the patient database and the newer
        /// running-number file location.
        /// </summary>
        static string exeFolder;

        static void Main(string[] args)
        {
            // process the shortcut created by the Terminal installer
            try
            {
                // Built under the all-users Start-menu Programs folder, so the shortcut is found
                // whichever account runs the tool.
                string shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "torvaTix Terminal", "torvaTix Terminal.lnk");

                if (!File.Exists(shortcut))
                {
                    return;
                }

                var shell = new WshShell();
                // TargetPath is read through COM dispatch on the local interface; a target that no
                // longer exists stops the run at the next check.
                var targetPath = ((IWshShortcut)shell.CreateShortcut(shortcut)).TargetPath;

                if (string.IsNullOrEmpty(targetPath) || !File.Exists(targetPath))
                {
                    return;
                }
                    
                exeFolder = Path.GetDirectoryName(targetPath);

                var version = FileVersionInfo.GetVersionInfo(targetPath).ProductVersion;

                if (version != "1.0.0.0")
                {
                    return;
                }
            }
            catch (Exception e)
            {
                Log(e);
                return;
            }
            // -----------------------------------------------------------
            // get the owner which started the parent process 'explorer'
            // -----------------------------------------------------------
            Process proc = Process.GetCurrentProcess();

            // Walks up the parent chain until an explorer process is reached, so the settings
            // found belong to the desktop user even when the tool runs elevated or under another
            // account. A chain without explorer ends the tool: at process id 0, or where a parent
            // has exited or WMI has no result for it.
            try
            {
                // Example: a tool started from a command prompt that explorer launched first moves
                // to cmd, then from cmd to explorer, and the loop ends with proc holding explorer;
                // the tool's own process is never tested.
                do
                {
                    if (proc.Id == 0)
                    {
                        return;
                    }

                    ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                        string.Format("select ParentProcessId from Win32_Process where ProcessId = {0}", proc.Id));

                    ManagementObjectCollection coll = searcher.Get();
                    var enumerator = coll.GetEnumerator();

                    enumerator.MoveNext();

                    // WMI returns ParentProcessId as a boxed uint, so it must be unboxed to uint
                    // before the int conversion; unboxing straight to int would throw
                    // InvalidCastException.
                    proc = Process.GetProcessById((int)(uint)enumerator.Current["ParentProcessId"]);
                } while (proc.ProcessName != "explorer");
            }
            catch (Exception e)
            {
                Log(e);
                return;
            }


            // The full Win32_Process object is needed here so its GetOwnerSid method can be
            // invoked on the explorer process.
            ManagementObjectSearcher ownerSearcher = new ManagementObjectSearcher(
                    string.Format("select * from Win32_Process where ProcessId = {0}", proc.Id));

            ManagementObjectCollection ownerResults = ownerSearcher.Get();
            var ownerEnumerator = ownerResults.GetEnumerator();

            ownerEnumerator.MoveNext();

            // get the owner
            var ownerArgs = new string[] { string.Empty, };
            // GetOwnerSid returns the SID through its single out parameter, which WMI writes into
            // element 0 of the array passed to InvokeMethod.
            ManagementObject ownerProcess = (ManagementObject)ownerEnumerator.Current;
            ownerProcess.InvokeMethod("GetOwnerSid", ownerArgs);
            var owner = ownerArgs[0];

            if (string.IsNullOrEmpty(owner))
            {
                return;
            }

            // Going through HKEY_USERS with the SID reaches the desktop user's hive, which may
            // differ from the running account's HKEY_CURRENT_USER.
            string key = string.Format(@"HKEY_USERS\{0}\Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders", owner);
                        
            // Registry.GetValue gives null for a missing key and the default for a missing value;
            // Convert.ToString turns null into "", so both cases reach the empty check below.
            localApplicationData = Convert.ToString(Registry.GetValue(key, "Local AppData", string.Empty));
            applicationData = Convert.ToString(Registry.GetValue(key, "AppData", string.Empty));

            if (string.IsNullOrEmpty(localApplicationData) || string.IsNullOrEmpty(applicationData))
            {
                return;
            }

            try
            {
                MigrateSettings();
            }
            catch (Exception e)
            {
                Log(e);
            }

            try
            {
                MigratePatients();
            }
            catch(Exception e)
            {
                Log(e);
            }

            try
            {
                MigrateRunningNumbers();
            }
            catch (Exception e)
            {
                Log(e);
            }
        }

        /// <summary>
        /// The log file name is relative, so the file lands in the current working directory; an
        /// exception while writing it escapes the caller's catch.
        /// </summary>
        static void Log(Exception e)
        {
            string filename = "torvatix-terminal-migrate.log";
            File.AppendAllText(filename, DateTime.Now.ToString() + Environment.NewLine + e.Message + Environment.NewLine + 
                e.StackTrace + Environment.NewLine);
        }

        /// <summary>
        /// Finds the old per-user config, reads its non-empty setting values by name, and copies
        /// each one that has a known mapping into AppSettings.
        /// </summary>
        static void MigrateSettings()
        {
            var rootPath = Path.Combine(localApplicationData, "torvaTix_GmbH");

            if (!Directory.Exists(rootPath))
            {
                return;
            }

            // The search is recursive because the file sits in generated subfolders named after
            // the executable and the version.
            var configPaths = Directory.GetFiles(rootPath, "user.config", SearchOption.AllDirectories);

            if (configPaths.Length == 0)
            {
                return;
            }

            string filePath = null;

            foreach (var configPath in configPaths)
            {
                if (Regex.IsMatch(configPath, @"torvaTix_Terminal\.exe.*\\1\.0\.0\.0\\user.config$"))
                {
                    filePath = configPath;
                    break;
                }
            }

            // if we didn't find the config, quit
            if (filePath == null)
            {
                return;
            }

            var settings = new Dictionary<string, string>();

            try
            {
                var xmlDocument = new XmlDocument();

                xmlDocument.LoadXml(File.ReadAllText(filePath));

                // If the settings section is absent, the list indexer returns null and SelectNodes
                // throws; the catch below turns that into a silent return.
                var nodes = xmlDocument.GetElementsByTagName("mivovel.Properties.Settings")[0].SelectNodes("setting");

                for (int i = 0; i < nodes.Count; i++)
                {
                    var node = nodes[i];

                    // A setting without a name attribute or value child throws here and abandons
                    // the whole settings migration, not just this entry.
                    string name = node.Attributes["name"].InnerText;
                    string value = node.SelectSingleNode("value").InnerText;

                    if (string.IsNullOrEmpty(value))
                    {
                        continue;
                    }

                    // Dictionary.Add throws on a repeated setting name, which also ends the
                    // migration through the catch.
                    settings.Add(name, value);
                }
            }
            catch
            {
                return;
            }

            if (settings.Count == 0)
            {
                return;
            }

            // "AppSetting.NAME" => "oldNameInConfigFile"
            var lexicon = new Dictionary<string, string>()
            {
                { AppSettings.LICENSE , "Lizenz"},
                { AppSettings.CLIENT_ID , "clientId"},
                { AppSettings.CRYPTO_STRING , "cryptoString"},
                { AppSettings.UPDATE_DIR , "updateDir"},
                { AppSettings.DTA_SAVE_DIR , "DtaSaveDir"},
                { AppSettings.DTA_LOAD_FILE , "DtaLoadFile"},
                { AppSettings.DAKOTA_RESTORE_DIR , "DakotaRestoreDir"},
                { AppSettings.DTA_PRICE_INDICATOR , "Tarifkennzeichen"},
                { AppSettings.EGK_PATH , "PathEgk"},
                { AppSettings.EGK_PORT_ID , "PortId"},
                { AppSettings.GDT_LICENSE , "gdtLicence"},
                { AppSettings.GDT_DEVICE , "gdtDevice"},
                { AppSettings.GDT_HASH , "gdtHash"},
                { AppSettings.GDT_INPUT_FILE_PATH , "gdtInputFilePath"},
                { AppSettings.GDT_OUTPUT_FILE_PATH , "gdtOutputFilePath"},
                { AppSettings.GDT_NAME_TERM , "nameTerm"},
                { AppSettings.GDT_NAME_APP , "nameApp"},
                { AppSettings.GDT_PATH_SERVER , "gdtPathServer"},
                { AppSettings.BDT_INPUT_PATH , "bdtInputPath"},
                { AppSettings.BDT_OUTPUT_PATH , "bdtOutputPath"}
            };

            foreach (var pair in lexicon)
            {
                // Only names found in the old file with a non-empty value are written;
                // AppSettings.Set is not called for the others.
                if (settings.ContainsKey(pair.Value))
                {
                    AppSettings.Set(pair.Key, settings[pair.Value]);
                }
            }
        }

        /// <summary>
        /// Copies each complete row of gdt_table into a Terminal.Core patient record, saving each
        /// one as it is read.
        /// </summary>
        static void MigratePatients()
        {
            var database = Path.Combine(exeFolder, "GDTDataBase.db");

            if (!File.Exists(database))
            {
                return;
            }

            // The database is expected beside the installed executable, in the exeFolder resolved
            // by Main.
            using (SQLiteConnection cnn = new SQLiteConnection("Data Source=" + database + ";Version=3"))
            {
                cnn.Open();
                using (SQLiteCommand cmd = new SQLiteCommand(cnn))
                {
                    cmd.CommandText = "select * from gdt_table";

                    var reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        // A NULL column reads as "", so it fails only its own row's checks below.
                        string epid = Convert.ToString(reader["epid"]);
                        string firstName = Convert.ToString(reader["firstname"]);
                        string lastName = Convert.ToString(reader["lastname"]);

                        if (string.IsNullOrEmpty(epid) || string.IsNullOrEmpty(firstName) || string.IsNullOrEmpty(lastName))
                        {
                            continue;
                        }

                        var sinceText = Convert.ToString(reader["since"]);
                        var endText = Convert.ToString(reader["end"]);

                        // Both dates must parse as dd.MM.yyyy, or the row is skipped.
                        DateTime? since = ParseDate(sinceText);
                        DateTime? end = ParseDate(endText);

                        if (since == null || end == null)
                        {
                            continue;
                        }

                        var sinceCheatText = Convert.ToString(reader["since_cheat"]);
                        var endCheatText = Convert.ToString(reader["end_cheat"]);

                        DateTime? sinceCheat = ParseDate(sinceCheatText);
                        DateTime? endCheat = ParseDate(endCheatText);

                        // The cheat dates are kept only as a pair: since_cheat "01.02.2020" with
                        // an empty end_cheat clears both, so a patient never gets just one of
                        // them.
                        if (sinceCheat == null || endCheat == null)
                        {
                            sinceCheat = null;
                            endCheat = null;
                        }

                        var patient = new Terminal.Core.Gdt.Patient()
                        {
                            Epid = epid,
                            FirstName = firstName,
                            LastName = lastName,
                            Since = (DateTime)since,
                            End = (DateTime)end,
                            SinceCheat = sinceCheat,
                            EndCheat = endCheat
                        };

                        // Save runs once per row; if it throws, the remaining rows are not read
                        // and Main logs the exception.
                        patient.Save();
                    }

                    reader.Close();
                }
                cnn.Close();
            }
        }

        /// <summary>
        /// Accepts only the exact dd.MM.yyyy form and returns null for null or empty text. The null
        /// provider lets the current culture supply the calendar. Example: "05.03.2021" gives 5
        /// March 2021, while "5.3.2021" or "2021-03-05" give null.
        /// </summary>
        static DateTime? ParseDate(string text)
        {
            if (String.IsNullOrEmpty(text))
            {
                return null;
            }

            DateTime date;

            if (DateTime.TryParseExact(text, "dd.MM.yyyy", null, System.Globalization.DateTimeStyles.None, out date))
            {
                return date;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Reads per-institution running numbers from a text file and saves one Running record for
        /// each valid line.
        /// </summary>
        static void MigrateRunningNumbers()
        {
            // RunDAT.dat may be located in AppData\torvaTix
            var path = Path.Combine(applicationData, "torvaTix", "RunDAT.dat");

            if (!File.Exists(path))
            {
                // for newer terminal releases it is located here
                path = Path.Combine(exeFolder, "data", "RunDAT.dat");
            }

            // Reached when the fallback location also lacks the file; then there is nothing to
            // migrate.
            if (!File.Exists(path))
            {
                return;
            }

            var lines = File.ReadLines(path);

            foreach (var line in lines)
            {
                // A valid line is a nine-digit institution id, a colon, an optional minus and one
                // to three digits, e.g. "123456789:42"; anything else, including trailing spaces,
                // is skipped.
                if (!Regex.IsMatch(line, @"^\d{9}\:[\-]?\d{1,3}$"))
                {
                    continue;
                }

                var tokens = line.Split(':');

                var ik = tokens[0];
                var number = -1;

                // The regex limits the number to -999..999, so parsing always succeeds here.
                Int32.TryParse(tokens[1], out number);

                // Negative values are clamped to -1: "123456789:-5" is stored as -1, while "-1"
                // and "0" keep their values.
                number = Math.Max(number, -1);

                var running = new Terminal.Core.Dta.Running() { Institution = ik, CurrentNumber = number };

                // Records are saved in file order; a repeated institution id leads to another Save
                // for that id.
                running.Save();
            }
        }
    }
}
