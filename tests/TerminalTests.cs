/*
 * Checks the GDT log view and error routing: GDT_LIST_START opens gdtView showing the log file, a
 * missing log shows a notice instead, and an ON_ERROR message appears in the main view's message
 * box.
 */
using System.IO;
using mivovel;
using Xunit;

namespace Terminal.Tests
{
    public class TerminalTests
    {
        [Fact]
        public void GdtListStartOpensTheLogViewAndErrorsReachTheMessageArea()
        {
            File.WriteAllText(GdtView.LOG_FILE, "erste Zeile\nletzte Zeile\n");
            var controller = new Controller();
            var main = (MainView)controller.CreateView(false);

            controller.CallHandler(EventType.ON_MSG, MSG.GDT_LIST_START, null);
            Assert.Contains("letzte Zeile", controller.gdtView.logBox.Text);
            controller.gdtView.Close();

            File.Delete(GdtView.LOG_FILE);
            // With the file gone, a new view shows its notice in its first control.
            Assert.Contains("keine GDT Meldungen", new Controller().CreateView(true).Controls[0].Text);

            controller.CallHandler(EventType.ON_ERROR, MSG.EGK_TERMINAL, "Karte konnte nicht eingelesen werden.");
            Assert.Contains("Karte konnte nicht eingelesen werden.", main.messageBox.Text);
            main.Dispose();
        }
    }
}
