// Stand-in for WMI (System.Management), built in only where the OS is not Windows: answers the two
// Win32_Process queries of Migrate ("... where ProcessId = N") from /proc: ParentProcessId, and
// the method GetOwnerSid, which gives the process owner's user id.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private readonly string query;

        public ManagementObjectSearcher(string query)
        {
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            int pid = int.Parse(Regex.Match(query, @"ProcessId\s*=\s*(\d+)").Groups[1].Value);
            var found = new List<ManagementBaseObject>();
            if (File.Exists("/proc/" + pid + "/status"))
            {
                found.Add(new ManagementObject(pid));
            }
            return new ManagementObjectCollection(found);
        }
    }

    public class ManagementObjectCollection
    {
        private readonly List<ManagementBaseObject> objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator<ManagementBaseObject> GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }

    public class ManagementBaseObject
    {
        protected readonly int pid;

        internal ManagementBaseObject(int pid)
        {
            this.pid = pid;
        }

        /// <summary>
        /// A line of /proc/PID/status, e.g. "PPid:\t1234", as its first value.
        /// </summary>
        protected string Status(string name)
        {
            string line = File.ReadLines("/proc/" + pid + "/status").First(l => l.StartsWith(name + ":"));
            return line.Substring(name.Length + 1).Trim().Split('\t', ' ')[0];
        }

        public object this[string propertyName]
        {
            get
            {
                if (propertyName == "ParentProcessId")
                {
                    return uint.Parse(Status("PPid"));
                }
                throw new ArgumentException("Not found: " + propertyName);
            }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(int pid) : base(pid)
        {
        }

        /// <summary>
        /// GetOwnerSid writes the owner's user id into args[0] and returns 0 (success).
        /// </summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            if (methodName != "GetOwnerSid")
            {
                throw new NotSupportedException(methodName);
            }
            args[0] = Status("Uid");
            return 0u;
        }
    }
}
