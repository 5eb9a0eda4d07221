using System;
using System.ServiceProcess;

using Terminal.Core.Gdt;

namespace GDT_Service
{
    class Program
    {
        /// <summary>
        /// Without arguments the Windows service runs. "start", "stop" and "restart", sent by the
        /// GDT tray program, control the installed service.
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                ServiceBase.Run(new GdtService());
                return;
            }

            using (ServiceController controller = new ServiceController(GdtService.SERVICE_NAME))
            {
                if (args[0] == ServiceManager.ACTION_START)
                {
                    controller.Start();
                }
                else if (args[0] == ServiceManager.ACTION_STOP)
                {
                    controller.Stop();
                }
                else if (args[0] == ServiceManager.ACTION_RESTART)
                {
                    controller.Stop();
                    controller.WaitForStatus(ServiceControllerStatus.Stopped);
                    controller.Start();
                }
            }
        }
    }
}
