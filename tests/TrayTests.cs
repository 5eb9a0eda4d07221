/*
 * Checks that the tray menu of CustomApplicationContext follows the service status. ServePipe
 * keeps a named pipe server on ServiceManager.PIPE_NAME alive on a background thread, and
 * AssertMenu waits until the status item and the button states match.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GDT_Service_Manager;
using Terminal.Core.Gdt;
using Xunit;

namespace Terminal.Tests
{
    public class TrayTests
    {
        /// <summary>
        /// volatile so the pipe thread sees the stop request set by the test thread.
        /// </summary>
        volatile bool serving = true;

        void ServePipe()
        {
            while (serving)
            {
                // One instance at a time; each accepted connection ends it, and the loop then
                // opens the next.
                using (var pipe = new NamedPipeServerStream(ServiceManager.PIPE_NAME, PipeDirection.Out, 1))
                {
                    pipe.WaitForConnection();
                }
            }
        }

        static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 15000)
            {
                // Pumps Windows Forms messages so the context's updates can run on this thread,
                // for up to 15 seconds.
                Application.DoEvents();
                Thread.Sleep(50);
            }
        }

        static void AssertMenu(ToolStripItemCollection items, bool running)
        {
            string status = "GDT Service Status: " + (running ? "Aktiv" : "Gestoppt");
            WaitFor(() => items[CustomApplicationContext.ITEM_STATUS].Text == status);
            Assert.Equal(status, items[CustomApplicationContext.ITEM_STATUS].Text);
            // Start is enabled only when stopped, and Stop and Restart only when running.
            Assert.Equal(!running, items[CustomApplicationContext.ITEM_START].Enabled);
            Assert.Equal(running, items[CustomApplicationContext.ITEM_STOP].Enabled);
            Assert.Equal(running, items[CustomApplicationContext.ITEM_RESTART].Enabled);
        }

        [Fact]
        public void MenuFollowsTheServiceStatus()
        {
            var context = new CustomApplicationContext();
            // The menu is a private field, read by reflection.
            var menu = (ContextMenuStrip)typeof(CustomApplicationContext).GetField("contextMenuStrip", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(context);
            var items = menu.Items;
            Assert.Equal("GDT Service Status: Gestoppt", items[CustomApplicationContext.ITEM_STATUS].Text);

            var server = new Thread(ServePipe) { IsBackground = true };
            server.Start();
            AssertMenu(items, true);

            serving = false;
            // Connecting once more releases the pending WaitForConnection, so the loop sees
            // serving is false and ends.
            using (var client = new NamedPipeClientStream(".", ServiceManager.PIPE_NAME, PipeDirection.In))
            {
                client.Connect(1000);
            }
            server.Join();
            AssertMenu(items, false);
        }
    }
}
