/*
 * Runs DakotaCmd and DakotaCommand against copies of dakota-stub.exe placed under the program
 * names the commands start, then reads back which programs were launched. Each start is read from
 * dakota-stub.log in the program's folder, one line per start, beginning with the program name and
 * its arguments. Calls polls that log until enough lines exist. The tests check that menu messages
 * start the expected programs and that exit codes passed to CallDakotaHandler decide which program
 * follows.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using mivovel;
using Terminal.Core;
using Xunit;

namespace Terminal.Tests
{
    public class DakotaTests
    {
        // DakotaCommand's programs: C:\Program Files (x86)\ITSG\dakotale\ and dakota.le\ in the working folder
        static readonly string DAKOTALE = "/Program Files (x86)/ITSG/dakotale/";
        /// <summary>
        /// SETUP_DIR sits under the working folder, while DAKOTALE is rooted and so resolves from
        /// the root rather than the working folder.
        /// </summary>
        static readonly string SETUP_DIR = Path.Combine(Environment.CurrentDirectory, "dakota.le");

        public DakotaTests()
        {
            string stub = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dakota-stub.exe");
            Directory.CreateDirectory(DAKOTALE);
            Directory.CreateDirectory(SETUP_DIR);
            File.Copy(stub, DAKOTALE + "dakota30.exe", true);
            File.Copy(stub, DAKOTALE + "AssistentLE.exe", true);
            File.Copy(stub, Path.Combine(SETUP_DIR, "setup.exe"), true);
            // Old logs are removed so every test counts its own starts from zero.
            File.Delete(DAKOTALE + "dakota-stub.log");
            File.Delete(Path.Combine(SETUP_DIR, "dakota-stub.log"));
        }

        static string[] Calls(string folder, int count)
        {
            string log = Path.Combine(folder, "dakota-stub.log");
            var watch = Stopwatch.StartNew();
            // Waits up to 20 seconds for at least count lines; the log may not exist yet while the
            // first program is still starting.
            while (watch.ElapsedMilliseconds < 20000 && (!File.Exists(log) || File.ReadAllLines(log).Length < count))
                Thread.Sleep(100);
            // The extra pause lets a late, unexpected start reach the log, so callers expecting an
            // exact set of lines can see it.
            Thread.Sleep(300);
            // Lines are sorted because programs running side by side may log in any order; a
            // missing log gives an empty array.
            return File.Exists(log) ? File.ReadAllLines(log).OrderBy(l => l).ToArray() : new string[0];
        }

        [Fact]
        public void MenuActionsStartTheDakotaProgramsAndChainByExitCode()
        {
            var controller = new Controller();
            controller.CreateView(false);
            // The restore path set here is expected as the argument to AssistentLE.exe -restoreU
            // once setup.exe has run.
            AppSettings.Set(AppSettings.DAKOTA_RESTORE_DIR, "/tmp/Sicherung_dakotale_IK261234567.dle");
            controller.CallHandler(EventType.ON_MSG, MSG.DAKOTA_INSTALL_M, null);
            Assert.StartsWith("setup.exe /s", Calls(SETUP_DIR, 1).Single());
            Assert.Equal("AssistentLE.exe -restoreU /tmp/Sicherung_dakotale_IK261234567.dle", Calls(DAKOTALE, 1).Single());

            controller.CallHandler(EventType.ON_MSG, MSG.DAKOTA_ENCODE, null);
            // Waiting for three lines lets the encode chain finish before the backup starts.
            Calls(DAKOTALE, 3);
            controller.CallHandler(EventType.ON_MSG, MSG.DAKOTA_BACKUP_DATA_M, null);
            var calls = Calls(DAKOTALE, 4);
            // Only the first two words are compared, and in sorted order, so the starts from
            // encode and backup are checked as a set.
            Assert.Equal(new[] { "AssistentLE.exe -backup", "AssistentLE.exe -restoreU", "dakota30.exe -s", "dakota30.exe -x" }, calls.Select(c => string.Join(" ", c.Split(' ').Take(2))));
        }

        [Fact]
        public void AnotherCommandFinishingLeavesTheRunningOneItsChain()
        {
            var cmd = new DakotaCmd();
            cmd.EncodeDTA();
            // a command that cannot start reports while dakota30 -s still runs
            new DakotaCommand(cmd).StartCommand("/no/such/tool.exe", "", DakotaCommand.CMD_RESTORE_DATA);

            // The failed start must not end the encode chain: dakota30.exe -s is still followed by
            // -x.
            Assert.Equal(new[] { "dakota30.exe -s", "dakota30.exe -x" }, Calls(DAKOTALE, 2));
        }

        [Fact]
        public void HandlerChainsFollowTheExitCodes()
        {
            var cmd = new DakotaCmd();
            // Exit codes and command ids go straight into the handler without any program having
            // run, so each chain step is driven directly.
            cmd.CallDakotaHandler(4, DakotaCommand.CMD_DAK_END, null);
            cmd.CallDakotaHandler(-5, DakotaCommand.CMD_SET_END, null);
            cmd.CallDakotaHandler(0, DakotaCommand.CMD_SETUP, null);
            // one at a time, so that the stand-ins do not write their log together
            cmd.CallDakotaHandler(0, DakotaCommand.CMD_DAK_END, null);
            Calls(DAKOTALE, 1);
            // Each Calls waits for one more line before the next handler call is made.
            cmd.CallDakotaHandler(200, DakotaCommand.CMD_DAK_END, null);
            Calls(DAKOTALE, 2);
            cmd.CallDakotaHandler(300, DakotaCommand.CMD_DAK_END, null);
            Calls(DAKOTALE, 3);
            cmd.CallDakotaHandler(10, DakotaCommand.CMD_SETUP, null);
            Calls(DAKOTALE, 4);
            cmd.CallDakotaHandler(0, DakotaCommand.CMD_SET_END, null);

            // The eight handler calls together start exactly five programs in DAKOTALE: one
            // restore, one -start:10 and three dakota30.exe -x.
            var calls = Calls(DAKOTALE, 5);
            Assert.Equal(new[] { "AssistentLE.exe -restoreU", "AssistentLE.exe -start:10", "dakota30.exe -x", "dakota30.exe -x", "dakota30.exe -x" },
                calls.Select(c => string.Join(" ", c.Split(' ').Take(2))));
        }
    }
}
