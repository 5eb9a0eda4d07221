/*
 * Builds the main window: a menu whose entries each raise an ON_MSG event that carries one MSG
 * key, with the Dakota jobs grouped in a drop-down, and a read-only text area filling the rest.
 * Clicks leave through callHandler. Results come back through ShowMessage, which can be called
 * from any thread: it moves the call onto the window's thread, then logs the text and appends it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace mivovel
{
    /// <summary>
    /// The main window: one menu entry per job, each sending its MSG key to the controller, and a
    /// read-only message area for what the models report.
    /// </summary>
    public class MainView : IView
    {
        private static String TAG = typeof(MainView).Name;

        /// <summary>
        /// These fields are internal so that tests can read what was reported, as BdtTests does
        /// with messageBox.Text.
        /// </summary>
        internal MenuStrip menu;
        internal TextBox messageBox;

        #region constructor
        public MainView()
        {
            Text = Application.ProductName;
            ClientSize = new Size(700, 450);

            messageBox = new TextBox() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
            menu = new MenuStrip();
            AddEntry(menu.Items, "DTA Rechnung", MSG.DTA_CREATE_BILL);
            AddEntry(menu.Items, "Karte einlesen", MSG.EGK_GET_DATA);
            AddEntry(menu.Items, "BDT Export", MSG.BDT_CREATE_BDT);
            AddEntry(menu.Items, "GDT Meldungen", MSG.GDT_LIST_START);
            ToolStripMenuItem dakota = new ToolStripMenuItem("Dakota");
            AddEntry(dakota.DropDownItems, "Zertifikat prüfen", MSG.DAKOTA_READ_ZERTI_M);
            AddEntry(dakota.DropDownItems, "DTA verschlüsseln", MSG.DAKOTA_ENCODE);
            AddEntry(dakota.DropDownItems, "Dakota installieren", MSG.DAKOTA_INSTALL_M);
            AddEntry(dakota.DropDownItems, "Schlüsselfertig einrichten", MSG.DAKOTA_MAKE_NEW_ZERTI_M);
            AddEntry(dakota.DropDownItems, "Stammdaten-Update", MSG.DAKOTA_UPDATE_STAMMDATEN_M);
            AddEntry(dakota.DropDownItems, "Versandart einstellen", MSG.DAKOTA_SET_VERSAND_DIR);
            AddEntry(dakota.DropDownItems, "Schlüssel sichern", MSG.DAKOTA_BACKUP_DATA);
            AddEntry(dakota.DropDownItems, "Einstellungen", MSG.DAKOTA_START_OPTION_MENU_M);
            AddEntry(dakota.DropDownItems, "Datensicherung", MSG.DAKOTA_BACKUP_DATA_M);
            AddEntry(dakota.DropDownItems, "Datensicherung wiederherstellen", MSG.DAKOTA_RESTORE_M);
            menu.Items.Add(dakota);

            // The fill-docked box is added before the menu. Docking runs from the back of the
            // z-order, so the menu takes its strip at the top first and the box then fills what
            // remains; reversing the two adds would let the box cover the menu.
            Controls.Add(messageBox);
            Controls.Add(menu);
            MainMenuStrip = menu;
        }

        private void AddEntry(ToolStripItemCollection items, string text, string msg)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(text);
            // The lambda captures this entry's own msg, so each item sends its own key. The sender
            // and event args are dropped, and null is passed as the third argument.
            item.Click += (sender, e) => callHandler(EventType.ON_MSG, msg, null);
            items.Add(item);
        }
        #endregion

        #region messages
        /// <summary>
        /// May be called from any thread; the text is appended on the window's own thread.
        /// </summary>
        public void ShowMessage(string text)
        {
            // Off the window's thread, the call is queued with BeginInvoke and returns at once
            // without waiting. The queued call enters again on the window's thread, where
            // InvokeRequired is false, so it logs and appends exactly once.
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(ShowMessage), text);
                return;
            }
            // Every shown message is also written to the log under this class's name.
            Log.Info(TAG, text);
            messageBox.AppendText(text + Environment.NewLine);
        }
        #endregion
    }
}
