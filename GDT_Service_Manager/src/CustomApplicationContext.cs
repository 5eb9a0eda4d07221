/*
 * Runs a tray icon whose menu shows and controls the state of the GDT service. The constructor
 * builds the menu, then the icon, then shows the stopped state, and only then creates the
 * ServiceManager and subscribes to its start and stop events. Those events call SetServiceStatus,
 * which switches the tooltip, icon, status label and enabled commands. Start, stop and restart
 * items pass actions to ServiceManager.ExecuteCommand, while the log item and a double-click
 * launch the terminal's log view.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

using Terminal.Core.Gdt;

namespace GDT_Service_Manager
{
    class CustomApplicationContext : ApplicationContext
    {

        internal static readonly String APP_NAME = Application.ProductName;
        /// <summary>
        /// Fixed positions in contextMenuStrip.Items that must match the Add order in
        /// InitializeContext: the label is at 0, separators at 1 and 5, so start, stop and restart
        /// land at 2, 3 and 4 and the log item at 6.
        /// </summary>
        internal static readonly int ITEM_STATUS = 0;
        internal static readonly int ITEM_START = 2;
        internal static readonly int ITEM_STOP = 3;
        internal static readonly int ITEM_RESTART = 4;
        internal static readonly int ITEM_OPEN_GDT_LOG_VIEW = 6;

        private ServiceManager serviceManager;
        private IContainer components;
        private NotifyIcon notifyIcon;
        private bool serviceStatus;
        private ContextMenuStrip contextMenuStrip = null;

        public CustomApplicationContext()
        {
            this.InitializeContext();
        }

        private void InitializeContext()
        {
            this.components = new System.ComponentModel.Container();
            this.contextMenuStrip = new ContextMenuStrip();
            // The first item is a plain label that serves as the status line; SetServiceStatus
            // overwrites its text.
            this.contextMenuStrip.Items.Add(new ToolStripLabel(APP_NAME));
            this.contextMenuStrip.Items.Add(new ToolStripSeparator());
            this.contextMenuStrip.Items.Add("Starte GDT Service");
            this.contextMenuStrip.Items.Add("Stoppe GDT Service");
            this.contextMenuStrip.Items.Add("GDT Service neu starten");
            this.contextMenuStrip.Items.Add(new ToolStripSeparator());
            this.contextMenuStrip.Items.Add("Log Meldungen");


            // apply styles
            Font font = this.contextMenuStrip.Items[ITEM_STATUS].Font;
            this.contextMenuStrip.Items[ITEM_STATUS].Font = new Font(font, font.Style | FontStyle.Italic);

            // Command items start disabled until SetServiceStatus enables those that fit the
            // current state.
            this.contextMenuStrip.Items[ITEM_START].Enabled = false;
            this.contextMenuStrip.Items[ITEM_START].Click += new EventHandler(this.ItemStart_Click);
            this.contextMenuStrip.Items[ITEM_STOP].Enabled = false;
            this.contextMenuStrip.Items[ITEM_STOP].Click += new EventHandler(this.ItemStop_Click);
            this.contextMenuStrip.Items[ITEM_RESTART].Enabled = false;
            this.contextMenuStrip.Items[ITEM_RESTART].Click += new EventHandler(this.ItemRestart_Click);
            font = this.contextMenuStrip.Items[ITEM_OPEN_GDT_LOG_VIEW].Font;
            this.contextMenuStrip.Items[ITEM_OPEN_GDT_LOG_VIEW].Font = new Font(font, font.Style | FontStyle.Bold);
            this.contextMenuStrip.Items[ITEM_OPEN_GDT_LOG_VIEW].Click += new EventHandler(this.ItemOpenGdtLogView_Click);


            this.notifyIcon = new NotifyIcon(this.components)
            {
                ContextMenuStrip = this.contextMenuStrip,
                Icon = Properties.Resources.TrayIcon,
                Text = APP_NAME,
                Visible = true
            };

            this.notifyIcon.Click += new System.EventHandler(this.NotifyIcon_Click);
            this.notifyIcon.DoubleClick += new EventHandler(this.NotifyIcon_DoubleClick);

            // Must run after both the icon and the menu exist, since it writes to both; the
            // stopped state stays shown until ServiceManager raises ServiceStart.
            this.SetServiceStatus(false);

            this.serviceManager = new ServiceManager(this.contextMenuStrip);

            // Subscribing after construction means an event raised inside the ServiceManager
            // constructor would not reach this class.
            this.serviceManager.ServiceStart += new ServiceManager.ServiceStartEventHandler(this.GDTService_Start);
            this.serviceManager.ServiceStop += new ServiceManager.ServiceStopEventHandler(this.GDTService_Stop);
        }

        private void GDTService_Start(ServiceManager serviceManager, EventArgs e)
        {
            this.SetServiceStatus(true);
        }

        private void GDTService_Stop(ServiceManager serviceManager, EventArgs e)
        {
            this.SetServiceStatus(false);
        }

        /// <summary>
        /// Shared by NotifyIcon_Click and NotifyIcon_DoubleClick so that a double-click can cancel
        /// a pending single click.
        /// </summary>
        private bool clicked = false;
        /// <summary>
        /// A single click waits one system double-click interval. If a double-click arrives
        /// meanwhile, it clears clicked and the delayed call returns without showing the menu.
        /// Further clicks during the wait return at once.
        /// </summary>
        private async void NotifyIcon_Click(object sender, EventArgs e)
        {
            if (this.clicked)
            {
                return;
            }

            this.clicked = true;
            await Task.Delay(SystemInformation.DoubleClickTime);
            if (!this.clicked)
            {
                return;
            }

            this.clicked = false;
            // The non-public ShowContextMenu method is found by reflection and invoked so that a
            // left click opens the same menu a right click shows.
            var showContextMenu = typeof(NotifyIcon).GetMethod("ShowContextMenu", BindingFlags.Instance | BindingFlags.NonPublic);
            showContextMenu.Invoke(this.notifyIcon, null);
        }

        private void NotifyIcon_DoubleClick(object sender, EventArgs e)
        {
            this.clicked = false;
            this.OpenGdtLogView();
        }

        private void ItemOpenGdtLogView_Click(object sender, EventArgs e)
        {
            this.OpenGdtLogView();
        }

        private void OpenGdtLogView()
        {
            // Starts the terminal executable from this application's base directory, with the flag
            // that opens its GDT log view.
            Process process = new Process();
            process.StartInfo = new ProcessStartInfo()
            {
                FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"torvaTix Terminal.exe"),
                Arguments = "--open-gdt-view",
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            };

            process.Start();
            // Releases only this handle; the terminal keeps running.
            process.Dispose();
        }

        private void ItemStart_Click(object sender, EventArgs e)
        {
            ServiceManager.ExecuteCommand(ServiceManager.ACTION_START);
        }

        private void ItemStop_Click(object sender, EventArgs e)
        {
            ServiceManager.ExecuteCommand(ServiceManager.ACTION_STOP);
        }

        private void ItemRestart_Click(object sender, EventArgs e)
        {
            ServiceManager.ExecuteCommand(ServiceManager.ACTION_RESTART);
        }

        /// <summary>
        /// Keeps the tooltip, icon, status label and commands consistent: Start is enabled only
        /// while stopped, and Stop and Restart only while running.
        /// </summary>
        private void SetServiceStatus(bool running)
        {
            this.serviceStatus = running;

            this.notifyIcon.Text = String.Format("GDT Service Status: {0}", running ? "Aktiv" : "Gestoppt");
            this.notifyIcon.Icon = running ? Properties.Resources.TrayRunning : Properties.Resources.TrayStopped;

            // The status label mirrors the tooltip text, so both read the same status.
            this.contextMenuStrip.Items[ITEM_STATUS].Text = this.notifyIcon.Text;
            this.contextMenuStrip.Items[ITEM_START].Enabled = !running;
            this.contextMenuStrip.Items[ITEM_STOP].Enabled = running;
            this.contextMenuStrip.Items[ITEM_RESTART].Enabled = running;
        }

    }
}
