/*
 * Collects every IK listed in the receiving-office INI file so that a given IK can be looked up.
 * ReadIkList must run before checkIk; until it runs, the list is empty and every lookup fails.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace mivovel
{
    class FileWriterAnnahmestelle
    {
        private static String TAG = typeof(FileWriterAnnahmestelle).Name;

        private List<String> ikList;
        private String path = @"c:\\dakotale\System\Annahmest.ini";
        private String pathDefault= @"xxx";

        public FileWriterAnnahmestelle()
        {
            ikList = new List<string>();


        }

        /// <summary>
        /// The first of the two paths that exists wins. If neither exists, or the check throws, the
        /// method returns null, and the exception is logged.
        /// </summary>
        private String GetPath()
        {
            try
            {
                if (File.Exists(path))
                    return path;
                else if (File.Exists(pathDefault))
                    return pathDefault;
            }
            catch (Exception e)
            {
                Log.Error(TAG, "Error check file", e);
            }

            return null;
        }

        /// <summary>
        /// Entries are appended, so calling this twice adds every IK again. It returns false when
        /// no file is found or reading fails; entries read before a failure stay in the list.
        /// </summary>
        public bool ReadIkList()
        {
            if (ikList == null)
                ikList = new List<string>();

            try
            {
                String filePath = GetPath();
                if (filePath == null)
                {
                    return false;
                }

                string line;

                using (System.IO.StreamReader file = new System.IO.StreamReader(filePath))
                {
                    while ((line = file.ReadLine()) != null)
                    {
                        // The match is exact and case-sensitive at the start of the line.
                        // "IK=123456789" stores "123456789", while " IK=..." or "ik=..." is
                        // skipped.
                        if (line.StartsWith("IK="))
                        {
                            ikList.Add(line.Substring(3));
                        }
                    }
                }


                return true;
            }
            catch
            {
                return false;
            }

        }

        /// <summary>
        /// Uses exact ordinal equality, so a value with trailing spaces from the file will not
        /// match a trimmed IK.
        /// </summary>
        public bool checkIk(String ik)
        {
            if (ikList == null)
                return false;

            foreach (String s in ikList)
            {
                if (s.Equals(ik))
                    return true;
            }

            return false;
        }
    }
}
