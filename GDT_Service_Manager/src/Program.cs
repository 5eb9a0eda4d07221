/*
 * Starts the tray application at most once per domain user, and only when a GDT license setting is
 * present.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

using Terminal.Core;

namespace GDT_Service_Manager
{
    class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // The Global prefix makes the name visible across sessions, and the domain and user
            // names make it per account; if the mutex already exists, this process exits.
            string mutexName = String.Format(CultureInfo.InvariantCulture, "Global\\gdt-service-manager-{0}-{1}", Environment.UserDomainName, Environment.UserName);
            Mutex mutex;
            bool mutexCreated;

            mutex = new Mutex(true, mutexName, out mutexCreated);
            if (!mutexCreated)
            {
                return;
            }

            if (String.IsNullOrEmpty(AppSettings.Get(AppSettings.GDT_LICENSE, null)))
            {
                return;
            }

            Application.Run(new CustomApplicationContext());
            // Keeps the mutex referenced until the message loop ends, so it stays held for the
            // whole run.
            GC.KeepAlive(mutex);
        }
    }
}
