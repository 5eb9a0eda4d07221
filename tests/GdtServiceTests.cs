/*
 * Runs GdtService.CheckRequest against an in-process GdtServer. The constructor writes a surveys
 * file, finds a free local port, starts the server there and points the service settings at the
 * same address, hash and files. Request writes a Latin-1 GDT request, lets the service answer and
 * returns the answer file's text, or null if none was written. The tests check the answer's
 * contents and framing, and that refused requests leave only a log line.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using GDT_Service;
using GdtServerStub;
using Terminal.Core;
using Terminal.Core.Gdt;
using Xunit;

namespace Terminal.Tests
{
    public class GdtServiceTests : IDisposable
    {
        static readonly Encoding LATIN1 = Encoding.GetEncoding("ISO-8859-1");
        readonly string dir = Path.Combine(Path.GetTempPath(), "gdt-test-" + Guid.NewGuid().ToString("N"));
        readonly GdtServer server;

        public GdtServiceTests()
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "surveys.xml"),
                "<surveys><survey epid='4711' name='Schmerzfragebogen' datetime='2026-03-02 09:15:00' project='Rücken'>" +
                "<score><name>Schmerz</name><value>6</value><text>stark</text></score></survey>" +
                "<survey epid='4711' name='Alt' datetime='2025-01-10 14:00:00' project='Rücken'/></surveys>");
            // Binding to port 0 lets the system pick a free port, which is read and then released
            // for the server.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            int port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            server = new GdtServer("http://127.0.0.1:" + port + "/gdt/", "geheim", Path.Combine(dir, "surveys.xml"));

            AppSettings.Set(AppSettings.GDT_INPUT_FILE_PATH, Path.Combine(dir, "in.gdt"));
            AppSettings.Set(AppSettings.GDT_OUTPUT_FILE_PATH, Path.Combine(dir, "out.gdt"));
            AppSettings.Set(AppSettings.GDT_PATH_SERVER, "http://127.0.0.1:" + port + "/gdt/");
            AppSettings.Set(AppSettings.GDT_HASH, "geheim");
            AppSettings.Set(AppSettings.GDT_DEVICE, "praxis");
            // The contract runs through 2026, so only the survey dated 2026-03-02 falls inside it.
            new Patient { Epid = "4711", FirstName = "Jörg", LastName = "Müller", Since = new DateTime(2026, 1, 1), End = new DateTime(2026, 12, 31) }.Save();
            // The log is cleared so each test reads only its own lines.
            File.Delete(GdtService.LOG_FILE);
        }

        public void Dispose()
        {
            server.Stop();
            Directory.Delete(dir, true);
        }

        string Request(string kind, string name)
        {
            // Each line starts with its length in three digits, counting the length digits, field
            // code, content and CR LF. For the name line that is 9 plus the name's Latin-1 bytes,
            // so Müller gives 9 + 6 = 015.
            string gdt = "0138000" + kind + "\r\n01330004711\r\n" + (9 + LATIN1.GetByteCount(name)).ToString("000") + "3101" + name +
                "\r\n0133102Jörg\r\n017310301021960\r\n";
            File.WriteAllText(Path.Combine(dir, "in.gdt"), gdt, LATIN1);
            new GdtService().CheckRequest();
            string output = Path.Combine(dir, "out.gdt");
            // A missing answer file means the request was refused.
            return File.Exists(output) ? File.ReadAllText(output, LATIN1) : null;
        }

        [Fact]
        public void RequestIsAnsweredWithTheSurveysOfTheContractPeriod()
        {
            string answer = Request("6302", "Müller");

            // The request file is consumed.
            Assert.False(File.Exists(Path.Combine(dir, "in.gdt")));
            Assert.Contains("0153101Müller", answer);
            Assert.Contains("017620002032026", answer);
            Assert.Contains("0156201091500", answer);
            Assert.Contains("0266227Schmerzfragebogen", answer);
            Assert.Contains("6228Projekt: Rücken (02.03.2026)", answer);
            Assert.Contains("6228Schmerz : 6", answer);
            // The 2025 survey lies outside the contract period and must not appear.
            Assert.DoesNotContain("Alt", answer);
            // GDT framing: CR LF line ends, each length field counts its line's bytes, 8100 the file's.
            Assert.DoesNotContain("\n", answer.Replace("\r\n", ""));
            string[] lines = answer.Split(new[] { "\r\n" }, StringSplitOptions.None);
            Assert.Equal("", lines.Last());
            // Latin-1 uses one byte per character, so each line's length field equals its
            // character count plus CR LF.
            Assert.All(lines.Take(lines.Length - 1), line => Assert.Equal(line.Length + 2, int.Parse(line.Substring(0, 3))));
            // The second line holds the whole answer's length in five digits.
            Assert.Equal("0148100" + answer.Length.ToString("00000"), lines[1]);
            Assert.Contains("4711 | Antwort mit 1 Erhebung(en) geschrieben.", File.ReadAllText(GdtService.LOG_FILE));
        }

        [Fact]
        public void RejectedRequestsWriteNoAnswerButALogLine()
        {
            // An empty name, an unknown request kind and a wrong hash each end without an answer
            // but with their own log line.
            Assert.Null(Request("6302", ""));
            Assert.Contains("4711 | Anfrage abgelehnt: Der Name des Patienten fehlt.", File.ReadAllText(GdtService.LOG_FILE));

            Assert.Null(Request("6310", "Müller"));
            Assert.Contains("weder 6301 noch 6302", File.ReadAllText(GdtService.LOG_FILE));

            // A hash different from the server's makes it refuse the patient.
            AppSettings.Set(AppSettings.GDT_HASH, "falsch");
            Assert.Null(Request("6302", "Müller"));
            Assert.Contains("4711 | Der Patient wurde vom Server nicht angenommen.", File.ReadAllText(GdtService.LOG_FILE));
        }
    }
}
