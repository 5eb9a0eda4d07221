using System;
using System.Linq;
using System.Windows.Forms;

namespace mivovel
{
    static class Program
    {
        /// <summary>
        /// "--open-gdt-view", sent by the GDT tray program, opens the GDT log view alone.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Controller controller = new Controller();
            Application.Run(controller.CreateView(args.Contains("--open-gdt-view")));
        }
    }
}
