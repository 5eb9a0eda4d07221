/*
 * Tracks whether a separate GDT service process is up by trying to connect to its named pipe, and
 * it can launch gdt-service.exe with a start, stop or restart argument. A five-second timer calls
 * CheckServiceStatus, and CheckServiceStatus passes the result to SetServiceStatus.
 * SetServiceStatus raises ServiceStart or ServiceStop only when the observed state changes.
 * Handlers run on the thread of the ISynchronizeInvoke passed to the constructor.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Timers;
using System.Threading;
using System.IO.Pipes;

namespace Terminal.Core.Gdt
{
    /**
     * Zentrale Gdt-Tools
     */
    public class ServiceManager
    {
        /// <summary>
        /// CheckServiceStatus opens this pipe as a client. A successful connection is the only
        /// signal that the service is running.
        /// </summary>
        internal static readonly string PIPE_NAME = "gdt-service-pipe";
        /// <summary>
        /// These values are passed as the command-line argument to ExecuteCommand.
        /// </summary>
        public static readonly string ACTION_START = "start";
        public static readonly string ACTION_STOP = "stop";
        public static readonly string ACTION_RESTART = "restart";

        public bool IsRunning { get; private set; }
        private System.Timers.Timer timer;

        public delegate void ServiceStartEventHandler(ServiceManager serviceManager, EventArgs e);
        public delegate void ServiceStopEventHandler(ServiceManager serviceManager, EventArgs e);

        public event ServiceStartEventHandler ServiceStart;
        public event ServiceStopEventHandler ServiceStop;

        /// <summary>
        /// Setting SynchronizingObject makes Elapsed fire through sync, for example a form, so
        /// event handlers can touch UI. A first check runs before the timer starts so IsRunning
        /// does not wait five seconds.
        /// </summary>
        public ServiceManager(ISynchronizeInvoke sync)
        {
            timer = new System.Timers.Timer();
            timer.Elapsed += new ElapsedEventHandler(Tick);
            timer.Interval = 5000;
            timer.SynchronizingObject = sync;
            CheckServiceStatus();
            timer.Start();
        }

        /// <summary>
        /// Pauses or resumes polling only. IsRunning keeps its last value while polling is
        /// disabled.
        /// </summary>
        public void SetListenerStatus(bool enabled)
        {
            timer.Enabled = enabled;
        }

        private void Tick(object sender, ElapsedEventArgs e)
        {
            CheckServiceStatus();
        }

        /// <summary>
        /// Each check waits at most 100 ms to connect. A timeout or any other exception is
        /// swallowed and leaves running false, which reports the service as stopped. Because the
        /// method is async void, callers cannot await it, and the status updates after the
        /// connection attempt finishes.
        /// </summary>
        private async void CheckServiceStatus()
        {
            bool running = false;
            try
            {
                using (NamedPipeClientStream pipeStream = new NamedPipeClientStream(".", PIPE_NAME, PipeDirection.In, PipeOptions.Asynchronous))
                {
                    await pipeStream.ConnectAsync(100);
                    running = pipeStream.IsConnected;
                    if (running == true)
                    {
                        pipeStream.Close();
                    }
                    // Thread.Sleep blocks whichever thread resumes after the await for 100 ms.
                    Thread.Sleep(100);
                    pipeStream.Dispose();
                }
            }
            catch
            {

            }
            SetServiceStatus(running);
        }

        /// <summary>
        /// IsRunning starts false, so a first check that finds the service down raises nothing, and
        /// one that finds it up raises ServiceStart.
        /// </summary>
        private void SetServiceStatus(bool newStatus)
        {
            if (newStatus != IsRunning)
            {
                IsRunning = newStatus;
                if (IsRunning && ServiceStart != null)
                {
                    ServiceStart(this, EventArgs.Empty);
                }
                else if (!IsRunning && ServiceStop != null)
                {
                    ServiceStop(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Starts gdt-service.exe from the application's base directory with the action as its
        /// argument. Verb "runas" asks Windows to run it elevated. The process is not waited on,
        /// and any failure, such as a declined elevation prompt, is swallowed silently.
        /// </summary>
        public static void ExecuteCommand(string action)
        {
            try
            {
                Process process = new Process();
                process.StartInfo.FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gdt-service.exe");
                process.StartInfo.Arguments = action;
                process.StartInfo.Verb = "runas";
                process.StartInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
                process.Start();
            }
            catch
            {

            }
        }
    }
}
