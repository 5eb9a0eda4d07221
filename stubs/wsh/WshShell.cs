// Stand-in for the Windows Script Host's COM object WshShell (IWshRuntimeLibrary), which does not
// exist here: CreateShortcut reads the target path of an existing shortcut (.lnk, Shell Link
// format) into an object implementing the project's IWshShortcut.
using System;
using System.IO;
using System.Text;

namespace IWshRuntimeLibrary
{
    public class WshShell
    {
        public object CreateShortcut(string path)
        {
            return new WshShortcut(path);
        }
    }

    class WshShortcut : IWshShortcut
    {
        private const int HEADER_SIZE = 76;
        private const uint HAS_LINK_TARGET_ID_LIST = 0x1;
        private const uint HAS_LINK_INFO = 0x2;

        public string FullName { get; }
        public string TargetPath { get; set; }

        public WshShortcut(string path)
        {
            FullName = path;
            TargetPath = "";
            if (!File.Exists(path))
            {
                return;
            }
            byte[] data = File.ReadAllBytes(path);
            uint flags = BitConverter.ToUInt32(data, 20);
            int offset = HEADER_SIZE;
            if ((flags & HAS_LINK_TARGET_ID_LIST) != 0)
            {
                offset += 2 + BitConverter.ToUInt16(data, offset);
            }
            if ((flags & HAS_LINK_INFO) != 0)
            {
                int localBasePath = (int)BitConverter.ToUInt32(data, offset + 16);
                int commonPathSuffix = (int)BitConverter.ToUInt32(data, offset + 24);
                TargetPath = ReadAnsi(data, offset + localBasePath) + ReadAnsi(data, offset + commonPathSuffix);
            }
        }

        private static string ReadAnsi(byte[] data, int start)
        {
            int end = Array.IndexOf(data, (byte)0, start);
            return Encoding.Default.GetString(data, start, end - start);
        }
    }
}
