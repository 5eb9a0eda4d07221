// Stand-in for the programs of the DTA encryption software (dakota30.exe, AssistentLE.exe and
// setup.exe), a host program that can't be had here: it appends its own file name and its
// arguments to dakota-stub.log in its folder and exits with 0.
using System;
using System.IO;

namespace DakotaStub
{
    class DakotaStub
    {
        static int Main(string[] args)
        {
            // The path it was started by. Mono puts the working folder in front of a Windows path;
            // after its drive letter MONO_IOMAP=all maps the rest.
            string self = Environment.GetCommandLineArgs()[0];
            int drive = self.IndexOf(":\\");
            if (drive > 0)
            {
                self = self.Substring(drive + 1);
            }
            string folder = self.Substring(0, self.LastIndexOfAny(new[] { '\\', '/' }) + 1);
            File.AppendAllText(folder + "dakota-stub.log", self.Substring(folder.Length) + " " + string.Join(" ", args) + Environment.NewLine);
            return 0;
        }
    }
}
