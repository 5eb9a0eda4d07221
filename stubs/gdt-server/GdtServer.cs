// Stand-in for the GDT web service at GDT_PATH_SERVER, which can't be had here: a small server on a
// loopback prefix that checks the auth hash, keeps updated patients and answers the scores of a
// patient from a surveys file.
// Start: gdt-server.exe <prefix> <shared secret (GDT_HASH)> <surveys.xml>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;

namespace GdtServerStub
{
    class GdtServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string secret;
        private readonly string surveysFile;
        internal readonly Dictionary<string, XmlNode> patients = new Dictionary<string, XmlNode>();

        static void Main(string[] args)
        {
            new GdtServer(args[0], args[1], args[2]);
            Console.WriteLine("GDT server stand-in on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        internal GdtServer(string prefix, string secret, string surveysFile)
        {
            this.secret = secret;
            this.surveysFile = surveysFile;
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        internal void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string answer;
                try
                {
                    string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    answer = Answer(body);
                }
                catch (Exception e)
                {
                    answer = Response(false, e.Message, null);
                }
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        internal string Answer(string body)
        {
            XmlDocument request = new XmlDocument();
            request.LoadXml(body);
            XmlNode root = request.DocumentElement;
            XmlNode auth = root.SelectSingleNode("auth");
            string method = root.SelectSingleNode("method").InnerText;
            XmlNode patient = root.SelectSingleNode("payload/patient");

            // the client's rule: MD5 of "device ,time ,license ,secret", lowercase hex
            string source = auth.SelectSingleNode("device").InnerText + " ," + auth.Attributes["time"].Value + " ," +
                auth.SelectSingleNode("license").InnerText + " ," + secret;
            string hash = BitConverter.ToString(MD5.Create().ComputeHash(Encoding.Default.GetBytes(source))).Replace("-", "").ToLower();
            if (hash != auth.SelectSingleNode("hash").InnerText)
            {
                return Response(false, "Authentifizierung fehlgeschlagen", null);
            }

            string epid = patient.SelectSingleNode("epid").InnerText;
            if (method == "update-patient")
            {
                lock (patients)
                {
                    patients[epid] = patient;
                }
                return Response(true, "", null);
            }
            if (method == "get-patient-scores")
            {
                DateTime start = DateTime.ParseExact(root.SelectSingleNode("payload/range/start").InnerText, "dd.MM.yyyy", null);
                DateTime end = DateTime.ParseExact(root.SelectSingleNode("payload/range/end").InnerText, "dd.MM.yyyy", null);
                XmlDocument surveys = new XmlDocument();
                surveys.Load(surveysFile);
                List<XmlNode> found = new List<XmlNode>();
                foreach (XmlNode survey in surveys.DocumentElement.SelectNodes("survey"))
                {
                    DateTime day = DateTime.ParseExact(survey.Attributes["datetime"].Value, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture).Date;
                    if (survey.Attributes["epid"].Value == epid && day >= start && day <= end)
                    {
                        found.Add(survey);
                    }
                }
                return Response(true, "", found);
            }
            return Response(false, "Unbekannte Methode " + method, null);
        }

        /// <summary>
        /// root/response with success and message, and with scores/survey when surveys are given.
        /// </summary>
        private static string Response(bool success, string message, List<XmlNode> surveys)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement response = (XmlElement)doc.AppendChild(doc.CreateElement("root")).AppendChild(doc.CreateElement("response"));
            response.AppendChild(doc.CreateElement("success")).InnerText = success ? "true" : "false";
            response.AppendChild(doc.CreateElement("message")).InnerText = message;
            if (surveys != null)
            {
                XmlNode scores = response.AppendChild(doc.CreateElement("scores"));
                foreach (XmlNode survey in surveys)
                {
                    XmlElement copy = (XmlElement)scores.AppendChild(doc.ImportNode(survey, true));
                    copy.RemoveAttribute("epid");
                }
            }
            return doc.OuterXml;
        }
    }
}
