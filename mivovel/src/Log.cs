/*
 * Logging methods that check a compile-time flag and then return, so no Log call writes anything.
 */
using System;

namespace mivovel
{
    class Log
    {

        /// <summary>
        /// All three const flags are true, so the early returns never run.
        /// </summary>
        private const bool ERROR = true;
        private const bool VERBOSE = true;
        private const bool INFO = true;

        [Obsolete]
        public const bool IS_FOX = false;



        public static void Verbose(string tag, String msg)
        {
            if (!VERBOSE) return;
        }

        public static void Info(string tag, String msg)
        {
            if (!INFO) return;
        }

        public static void Error(string tag, String msg)
        {
            if (!ERROR) return;
        }

        public static void Error(String tag, Exception e)
        {
            if (!ERROR) return;
        }

        public static void Error(string tag, string msg, Exception e)
        {
            if (!ERROR) return;
        }
    }
}
