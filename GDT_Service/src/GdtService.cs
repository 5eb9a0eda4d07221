/*
 * Runs as a Windows service with two independent loops. A background thread keeps accepting and at
 * once closing connections on a named pipe, so a client can tell by connecting whether the service
 * is up. A one-shot timer checks for a GDT request file and rearms itself after each check. A
 * found request is read, deleted, parsed, sent to the web server as two XML posts (patient update
 * first, then the score query) and answered in a GDT file. Each outcome becomes one line through
 * WriteLog, and the shared running flag stops both loops.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Xml;

using Terminal.Core;
using Terminal.Core.Gdt;

namespace GDT_Service
{
    /// <summary>
    /// The GDT service: answers on the pipe that the tray program polls, and turns each request
    /// file at GDT_INPUT_FILE_PATH into calls of the web service and a GDT answer file.
    /// </summary>
    class GdtService : ServiceBase
    {
        private const string TAG = "GdtService";
        internal const string SERVICE_NAME = "gdt-service";
        internal static readonly string LOG_FILE = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gdt-service.log");
        // GDT 2.1 with 9206 = 3: ISO 8859-1
        private static readonly Encoding GDT_ENCODING = Encoding.GetEncoding("ISO-8859-1");

        private System.Timers.Timer timer;
        /// <summary>
        /// Written by OnStop and read by the pipe thread and the timer callback; volatile makes
        /// each loop see the change instead of a cached value.
        /// </summary>
        private volatile bool running;

        public GdtService()
        {
            ServiceName = SERVICE_NAME;
        }

        //#########################################################
        // service
        //#########################################################
        protected override void OnStart(string[] args)
        {
            running = true;
            new Thread(ServePipe) { IsBackground = true }.Start();

            timer = new System.Timers.Timer(1000);
            // AutoReset false plus the restart in the handler means a check never overlaps the one
            // before: the next tick comes one second after the last check ends, however long that
            // check took.
            timer.AutoReset = false;
            timer.Elapsed += (sender, e) =>
            {
                CheckRequest();
                // Once OnStop has cleared running the timer is not rearmed, so a check already in
                // progress is the last one.
                if (running)
                {
                    timer.Start();
                }
            };
            timer.Start();
        }

        protected override void OnStop()
        {
            running = false;
            timer.Stop();
            // a last client ends the wait of the pipe thread
            try
            {
                using (NamedPipeClientStream client = new NamedPipeClientStream(".", ServiceManager.PIPE_NAME, PipeDirection.In))
                {
                    // If no server instance accepts within 500 ms, Connect throws and the empty
                    // catch lets the stop go on.
                    client.Connect(500);
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Accepts a client, closes it and listens again: a connect tells the tray that the
        /// service runs.
        /// </summary>
        private void ServePipe()
        {
            while (running)
            {
                try
                {
                    // Max instance count 1; disposing right after WaitForConnection returns closes
                    // the client's connection, and the loop creates a fresh instance for the next
                    // client, or ends after OnStop's wake-up connect because running is now false.
                    using (NamedPipeServerStream pipe = new NamedPipeServerStream(ServiceManager.PIPE_NAME, PipeDirection.Out, 1))
                    {
                        pipe.WaitForConnection();
                    }
                }
                catch (Exception e)
                {
                    // Errors while stopping are dropped; otherwise the error is logged with an
                    // empty epid, and the one-second sleep keeps a repeating failure from spinning
                    // the loop and flooding the log.
                    if (running)
                    {
                        WriteLog("", "Pipe: " + e.Message);
                        Thread.Sleep(1000);
                    }
                }
            }
        }

        //#########################################################
        // requests
        //#########################################################
        /// <summary>
        /// Reads and deletes the request file, if there is one, and answers it.
        /// </summary>
        internal void CheckRequest()
        {
            // Stays empty until the parser supplies an epid, so log lines for unparsable requests
            // have an empty epid column.
            string epid = "";
            try
            {
                string inputPath = AppSettings.Get(AppSettings.GDT_INPUT_FILE_PATH);
                if (string.IsNullOrEmpty(inputPath) || !File.Exists(inputPath))
                {
                    return;
                }
                string gdt = File.ReadAllText(inputPath, GDT_ENCODING);
                // Deleted before processing, so a request that later fails is logged but not
                // retried, and the next request file can be placed at the same path.
                File.Delete(inputPath);

                // the parser splits at GDT's line break "\r\n"
                gdt = gdt.Replace("\r\n", "\n").Replace("\n", "\r\n");

                // Example of the normalization above: "a\nb\r\nc" becomes "a\r\nb\r\nc";
                // collapsing CRLF first keeps an existing CRLF from turning into CR CR LF.
                GdtParser parser = new GdtParser();
                GdtSurveyData surveyData = parser.ParseGdtToSurvey(gdt);
                if (surveyData == null)
                {
                    WriteLog(epid, "Anfrage abgelehnt: Satzart ist weder 6301 noch 6302.");
                    return;
                }
                epid = surveyData.epid;

                string msg = parser.CheckSurveyData(surveyData);
                if (msg.Length > 0)
                {
                    WriteLog(epid, "Anfrage abgelehnt: " + msg);
                    return;
                }

                // Set only once the request has passed both checks, before any XML for the server
                // is built.
                parser.Device = AppSettings.Get(AppSettings.GDT_DEVICE);
                parser.License = AppSettings.Get(AppSettings.GDT_LICENSE);
                parser.Hash = AppSettings.Get(AppSettings.GDT_HASH);

                // the range of the scores is the patient's contract period
                Patient patient = Patient.Get(epid);
                // Without a stored patient, since and endTime keep whatever the parser took from
                // the request.
                if (patient != null)
                {
                    surveyData.since = Patient.FormatDate(patient.Since);
                    surveyData.endTime = Patient.FormatDate(patient.End);
                }

                string server = AppSettings.Get(AppSettings.GDT_PATH_SERVER);
                // The score query is sent only after the server accepted the patient update; a
                // refusal ends the request without an answer file.
                if (!parser.UpdatePatientResponse(Post(server, parser.UpdatePatientSend(surveyData))))
                {
                    WriteLog(epid, "Der Patient wurde vom Server nicht angenommen.");
                    return;
                }

                XmlDocument doc = new XmlDocument();
                // Malformed XML from the server makes LoadXml throw, and the catch below logs it
                // as Fehler with the epid already known.
                doc.LoadXml(Post(server, parser.GetPatientScoresSend(surveyData)));
                parser.GetPatientScoresResponse(surveyData, doc);

                msg = parser.CheckSurveyDataWithSurveyList(surveyData);
                // A mismatch with the survey list is only logged; the answer file is still
                // written.
                if (msg.Length > 0)
                {
                    WriteLog(epid, msg);
                }

                string answer = parser.ParseSurveyToGdt(surveyData, AppSettings.Get(AppSettings.GDT_RETURN_CODE));
                // Written in the same ISO 8859-1 encoding the request was read with; an existing
                // answer file is overwritten.
                File.WriteAllText(AppSettings.Get(AppSettings.GDT_OUTPUT_FILE_PATH), answer, GDT_ENCODING);
                WriteLog(epid, "Antwort mit " + surveyData.GetSurveyList().Count + " Erhebung(en) geschrieben.");
            }
            catch (Exception e)
            {
                WriteLog(epid, "Fehler: " + e.Message);
            }
        }

        /// <summary>
        /// Sends xml as the UTF-8 body of a POST, the default method of UploadString, and returns
        /// the response decoded as UTF-8; an HTTP error throws WebException into the caller's
        /// catch.
        /// </summary>
        private static string Post(string url, string xml)
        {
            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "text/xml; charset=utf-8";
                return client.UploadString(url, xml);
            }
        }

        /// <summary>
        /// One line per event: date and time, epid, what happened.
        /// </summary>
        private static void WriteLog(string epid, string text)
        {
            // Trimming and replacing line breaks keeps each entry on a single log line, so its
            // '|'-separated columns stay together.
            string line = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " | " + epid + " | " + text.Trim().Replace(Environment.NewLine, " ");
            File.AppendAllText(LOG_FILE, line + Environment.NewLine);
        }
    }
}
