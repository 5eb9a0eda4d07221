using System.Drawing;

namespace GDT_Service_Manager.Properties
{
    /// <summary>
    /// The tray icons, embedded in the program. The icon files are blank placeholders.
    /// </summary>
    internal static class Resources
    {
        internal static Icon TrayIcon { get { return Load("TrayIcon"); } }
        internal static Icon TrayRunning { get { return Load("TrayRunning"); } }
        internal static Icon TrayStopped { get { return Load("TrayStopped"); } }

        private static Icon Load(string name)
        {
            return new Icon(typeof(Resources).Assembly.GetManifestResourceStream("GDT_Service_Manager.Properties." + name + ".ico"));
        }
    }
}
