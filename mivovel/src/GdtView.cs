/*
 * A window that loads the whole log text once, in the constructor, into a read-only, non-wrapping
 * text box and scrolls to its end when first shown; it does not reload while open.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace mivovel
{
    /// <summary>
    /// Shows the log of the GDT service, gdt-service.log beside the program, with its last lines in
    /// view.
    /// </summary>
    public class GdtView : IView
    {
        private static String TAG = typeof(GdtView).Name;
        /// <summary>
        /// Resolved against this program's own base directory, so it shows the service's log only
        /// when both programs live in the same directory.
        /// </summary>
        internal static readonly string LOG_FILE = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gdt-service.log");

        internal TextBox logBox;

        #region constructor
        public GdtView()
        {
            Text = "GDT Meldungen";
            ClientSize = new Size(700, 400);
            logBox = new TextBox() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill };
            Controls.Add(logBox);
            ShowLog();
            // Scrolling needs the window to exist.
            Shown += (sender, e) => { logBox.SelectionStart = logBox.Text.Length; logBox.ScrollToCaret(); };
        }
        #endregion

        #region log
        private void ShowLog()
        {
            // Kept when the file is missing, empty or unreadable; a read error is logged and this
            // text shown instead.
            string text = "Es sind keine GDT Meldungen vorhanden.";
            try
            {
                if (File.Exists(LOG_FILE) && new FileInfo(LOG_FILE).Length > 0)
                {
                    text = File.ReadAllText(LOG_FILE);
                }
            }
            catch (Exception e)
            {
                Log.Error(TAG, e);
            }
            logBox.Text = text;
        }
        #endregion
    }
}
