/*
 * Runs the DAKOTA tools and their setup as external processes and reacts to their exit codes. Each
 * DakotaCmd starter creates a DakotaCommand with itself as handler and calls StartCommand.
 * StartCommand stores the CMD_ id and hands the executable and arguments to a Worker on a new
 * thread. The Worker waits for the process to exit and reports its exit code, or 42 if anything
 * throws, through CallHandler into CallDakotaHandler. That callback runs on the worker thread and,
 * from the CMD_ id and exit code, logs, starts a follow-up command or stops. DakotaCommand also
 * maps exit codes to German messages and edits one konfig.ini line.
 */
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using Terminal.Core;


namespace mivovel
{
    /// <summary>
    /// Callback for a finished external process: eventId is its exit code (42 if it could not be
    /// started), commandId the CMD_ value passed to StartCommand, command the one that finished.
    /// </summary>
    interface IDakotaCommand
    {
        void CallDakotaHandler(int eventId, int commandId, DakotaCommand command);
    }

    /// <summary>
    /// Starts the external tools and chains follow-up calls from their exit codes. Only the latest
    /// command is kept in cmdOne; a finished command dismisses only itself, so one started while
    /// another runs keeps its result and its chain.
    /// </summary>
    class DakotaCmd : IDakotaCommand
    {
        /// <summary>
        /// Log tag, the class name "DakotaCmd".
        /// </summary>
        private string TAG = typeof(DakotaCmd).Name;
        /// <summary>
        /// Overwritten by every starter and by every chained follow-up. Results are matched through
        /// the command parameter of CallDakotaHandler, not through this field.
        /// </summary>
        private DakotaCommand cmdOne;

        /// <summary>
        /// Runs dakota30 with -s under CMD_ENCODE_DTA. That callback only dismisses, so the exit
        /// code appears only in the log line at the top of CallDakotaHandler.
        /// </summary>
        public void CheckZerti()
        {

            cmdOne = new DakotaCommand(this);
            cmdOne.StartCommand(DakotaCommand.DAKOTA_30, "-s", DakotaCommand.CMD_ENCODE_DTA);
        }

        /// <summary>
        /// Passes no arguments, so Worker makes the argument string a single space. CMD_DECODE_DTA
        /// starts no follow-up.
        /// </summary>
        private void StartDakotaApp()
        {
            cmdOne = new DakotaCommand(this);

            cmdOne.StartCommand(DakotaCommand.DAKOTA_30, "", DakotaCommand.CMD_DECODE_DTA);
        }

        /// <summary>
        /// Starts the longest chain: dakota30 -s under CMD_DAK_END, whose exit code decides whether
        /// dakota30 -x follows. Returns as soon as the worker thread is started, not when the chain
        /// ends.
        /// </summary>
        public void EncodeDTA()
        {
            cmdOne = new DakotaCommand(this);
            cmdOne.StartCommand(DakotaCommand.DAKOTA_30, "-s", DakotaCommand.CMD_DAK_END);
        }

        public void InstallDakota()
        {
            // TARGETDIR is the folder that the DAKOTA_30 and ASSISTENT_LE constants point into, so
            // those absolute paths match an install made with these arguments.
            StringBuilder arguments = new StringBuilder();
            arguments.Append("/s /l=\"C:\\logfile.txt\" ");
            arguments.Append("TARGETDIR=\"C:\\Program Files (x86)\\ITSG\\dakotale\" ");
            arguments.Append("DATENDIR=\"C:\\dakotale\" ");
            arguments.Append("ALLUSERS=TRUE ");
            arguments.Append("STARTMENU=\"ITSG\\dakota\\dakota.le\" ");
            arguments.Append("SHORTCUT=\"dakota.le\"");
            cmdOne = new DakotaCommand(this);
            // Unlike the other two tool paths, SETUP is relative. On exit code 0 the callback
            // continues with Restore, so a successful install is followed by restoring the
            // configured backup.
            cmdOne.StartCommand(DakotaCommand.SETUP, arguments.ToString(), DakotaCommand.CMD_SET_END);
            // Written right after the thread starts, before setup has finished; the outcome is
            // logged later by the CMD_SET_END branch.
            Log.Info(TAG, "install Dakota");
        }

        /// <summary>
        /// Runs dakota30 -s under CMD_SETUP. Only exit code 10, which GetResponseDakota30 describes
        /// as DAKOTA not yet configured ready for keys, leads on to AssistentLE -start:10.
        /// </summary>
        public void MakeKeyClear()
        {
            cmdOne = new DakotaCommand(this);
            cmdOne.StartCommand(DakotaCommand.DAKOTA_30, "-s", DakotaCommand.CMD_SETUP);
        }
        /// <summary>
        /// Same as MakeStammdatenUpdateX(10).
        /// </summary>
        public void MakeStammdatenUpdate()
        {
            cmdOne = new DakotaCommand(this);
            cmdOne.StartCommand(DakotaCommand.ASSISTENT_LE, "-start:10", DakotaCommand.CMD_RUN_DAKOTA);
        }
        /// <summary>
        /// Example: start 5 sends "-start:5", which Worker turns into " -start:5". CMD_RUN_DAKOTA
        /// logs success for exit 0 or 1 and an error otherwise, with no follow-up.
        /// </summary>
        public void MakeStammdatenUpdateX(int start)
        {
            cmdOne = new DakotaCommand(this);
            cmdOne.StartCommand(DakotaCommand.ASSISTENT_LE, "-start:" + start, DakotaCommand.CMD_RUN_DAKOTA);
        }
        /// <summary>
        /// Same as MakeStammdatenUpdateX(1), reported under CMD_RUN_DAKOTA.
        /// </summary>
        public void SetVersandArt()
        {
            cmdOne = new DakotaCommand(this);
            cmdOne.StartCommand(DakotaCommand.ASSISTENT_LE, "-start:1", DakotaCommand.CMD_RUN_DAKOTA);
        }

        /// <summary>
        /// Runs dakota30 -save under CMD_DECODE_DTA, which only dismisses whatever the exit code.
        /// </summary>
        public void SaveKey()
        {
            cmdOne = new DakotaCommand(this);
            cmdOne.StartCommand(DakotaCommand.DAKOTA_30, "-save", DakotaCommand.CMD_DECODE_DTA);
        }

        /// <summary>
        /// Runs dakota30 -a under CMD_ENCODE_DTA; no follow-up.
        /// </summary>
        public void StartSettingScreen()
        {
            cmdOne = new DakotaCommand(this);
            cmdOne.StartCommand(DakotaCommand.DAKOTA_30, "-a", DakotaCommand.CMD_ENCODE_DTA);
        }

        /// <summary>
        /// Uses the same CMD_RESTORE_DATA id as Restore, so the callback cannot tell a backup from
        /// a restore and only dismisses.
        /// </summary>
        public void BackUp()
        {
            cmdOne = new DakotaCommand(this);
            cmdOne.StartCommand(DakotaCommand.ASSISTENT_LE, "-backup", DakotaCommand.CMD_RESTORE_DATA);
        }

        public void Restore()
        {
            Log.Info(TAG, "Restore Dakota");
            cmdOne = new DakotaCommand(this);
            // The backup to restore is this installation's setting; the file below is only its default.
            string backup = AppSettings.Get(AppSettings.DAKOTA_RESTORE_DIR, @"D:\DAKOTA\ProgramData\ITSG\dakota_le\Sicherung_dakotale_IK123456789_2014_12_03_092504.dle");
            // The path is wrapped in quotes so a path with spaces stays one argument, e.g.
            // -restoreU "D:\a b.dle".
            cmdOne.StartCommand(DakotaCommand.ASSISTENT_LE, "-restoreU \"" + backup + "\"", DakotaCommand.CMD_RESTORE_DATA);

        }

        /// <summary>
        /// Runs on the worker thread of the finished command, not on the thread that started it.
        /// Every branch dismisses the finished command. Some branches start the next command on a
        /// new thread, so a chain continues without blocking. Example: EncodeDTA exits with 300,
        /// dakota30 -x then runs under CMD_RUN_DAKOTA, and its exit 0 ends in a verbose log.
        /// </summary>
        public void CallDakotaHandler(int eventId, int commandId, DakotaCommand command)
        {
            Log.Info(TAG, "responseId: " + eventId.ToString());
            if (commandId == DakotaCommand.CMD_DAK_END)
            {
                // GetResponseDakota30 lists 0 and 1 as finished without error; both continue with
                // dakota30 -x.
                if (eventId == 0 || eventId == 1)
                {
                    dismiss(command);
                    cmdOne = new DakotaCommand(this);
                    cmdOne.StartCommand(DakotaCommand.DAKOTA_30, "-x", DakotaCommand.CMD_ASS_END);
                }
                else
                {
                    // Dismissed before any follow-up is created. Codes other than 200 and 300 end
                    // the chain here, leaving only the eventId line logged at the top.
                    dismiss(command);

                    // 200 gets the same follow-up as success. 300 reports its follow-up under
                    // CMD_RUN_DAKOTA instead, so that result is logged with the
                    // MakeStammdatenUpdate messages.
                    if (eventId == 200)
                    {
                        cmdOne = new DakotaCommand(this);
                        cmdOne.StartCommand(DakotaCommand.DAKOTA_30, "-x", DakotaCommand.CMD_ASS_END);

                    }
                    else if (eventId == 300)
                    {
                        cmdOne = new DakotaCommand(this);
                        cmdOne.StartCommand(DakotaCommand.DAKOTA_30, "-x", DakotaCommand.CMD_RUN_DAKOTA);
                    }
                }
            }
            else if (commandId == DakotaCommand.CMD_ASS_END)
            {
                if (eventId == 0 || eventId == 1)
                {
                    dismiss(command);
                    Log.Info(TAG, "encodeDTA OK responseCode: " + eventId);
                }
                else
                {
                    dismiss(command);
                    Log.Error(TAG, "encodeDTA Error responseCode: " + eventId);
                }
            }
            else if (commandId == DakotaCommand.CMD_SET_END)
            {
                // Only exactly 0 counts; setup's other codes are 42 or negative, e.g. -7 for
                // restart required, and stop the chain with an error log. Restore is called from
                // this worker thread and starts yet another thread.
                if (eventId == 0)
                {
                    dismiss(command);
                    Log.Info(TAG, "InstallDakota OK responseCode: " + eventId);
                    Restore();
                }
                else
                {
                    dismiss(command);
                    Log.Error(TAG, "InstallDakota Error responseCode: " + eventId);
                }
            }
            else if (commandId == DakotaCommand.CMD_SETUP)
            {
                // Any code other than 10, including 0, ends the chain with an error log.
                if (eventId == 10)
                {
                    dismiss(command);
                    cmdOne = new DakotaCommand(this);
                    cmdOne.StartCommand(DakotaCommand.ASSISTENT_LE, "-start:10", DakotaCommand.CMD_DECODE_DTA);
                }
                else
                {
                    dismiss(command);
                    Log.Error(TAG, "makeKeyClear Error responseCode: " + eventId);
                }
            }
            else if (commandId == DakotaCommand.CMD_DECODE_DTA)
            {
                // Both branches only dismiss, so decode results are not acted on beyond the log
                // line at the top.
                if (eventId == 0 || eventId == 1)
                {
                    dismiss(command);
                }
                else
                {
                    dismiss(command);
                }
            }
            else if (commandId == DakotaCommand.CMD_RUN_DAKOTA)
            {
                if (eventId == 0 || eventId == 1)
                {
                    dismiss(command);
                    Log.Verbose(TAG, "MakeStammdatenUpdate OK responseCode: " + eventId);
                }
                else
                {
                    Log.Error(TAG, "MakeStammdatenUpdate Error responseCode: " + eventId);
                    dismiss(command);
                }
            }
            else if (commandId == DakotaCommand.CMD_RESTORE_DATA)
            {
                // Both BackUp and Restore finish here.
                dismiss(command);
            }
            else if (commandId == DakotaCommand.CMD_ENCODE_DTA)
            {
                dismiss(command);
            }
        }

        /// <summary>
        /// KillCommand only clears the command's handler; the process has already exited when
        /// callbacks arrive. Setting the parameter to null changes only the local copy, not cmdOne
        /// or the caller's variable. Returns false only for null, which the callbacks never pass
        /// because CallHandler sends this.
        /// </summary>
        public bool dismiss(DakotaCommand command)
        {
            if (command != null)
            {
                command.KillCommand();
                command = null;
                return true;
            }
            else
            {
                return false;
            }

        }
    }
    /// <summary>
    /// One run of an external tool. It pairs the CMD_ id with the handler that receives the exit
    /// code.
    /// </summary>
    class DakotaCommand
    {
        private static string TAG = typeof(DakotaCommand).Name;
        /// <summary>
        /// Absolute paths inside the TARGETDIR that InstallDakota passes to setup.
        /// </summary>
        public const string DAKOTA_30 = @"C:\Program Files (x86)\ITSG\dakotale\dakota30.exe";
        public const string ASSISTENT_LE = @"C:\Program Files (x86)\ITSG\dakotale\AssistentLE.exe";
        public const string SETUP = @"dakota.le\setup.exe";


        /// <summary>
        /// Distinct dispatch keys for CallDakotaHandler, passed unchanged from StartCommand to the
        /// callback.
        /// </summary>
        public const int CMD_DAK_END = 1;
        public const int CMD_ASS_END = 2;
        public const int CMD_SET_END = 3;
        public const int CMD_SETUP = 4;
        public const int CMD_DECODE_DTA = 5;
        public const int CMD_RUN_DAKOTA = 6;
        public const int CMD_RESTORE_DATA = 7;
        public const int CMD_ENCODE_DTA = 8;
        /// <summary>
        /// Set by the constructor and cleared by KillCommand; after that CallHandler has no handler
        /// to call.
        /// </summary>
        private IDakotaCommand handler;
        /// <summary>
        /// Holds one id per start. Every caller in this file creates a new DakotaCommand for each
        /// start, so the id read by CallHandler is the one this run began with.
        /// </summary>
        private int commandId;

        public DakotaCommand(IDakotaCommand handler)
        {
            this.handler = handler;
        }

        /// <summary>
        /// Returns immediately. The new thread is a foreground thread by default, so the
        /// application stays alive until the tool exits and the callback has run.
        /// </summary>
        public void StartCommand(string fileName, string arguments, int commandId)
        {
            this.commandId = commandId;

            Worker worker = new Worker(this);
            worker.setCommand(fileName, arguments);
            Thread workThread = new Thread(worker.DoWork);
            workThread.Start();
        }

        /// <summary>
        /// Passes this so the handler can dismiss exactly the command that finished.
        /// </summary>
        public void CallHandler(int eventId)
        {
            handler.CallDakotaHandler(eventId, commandId, this);
        }

        /// <summary>
        /// Clears the handler without touching any process.
        /// </summary>
        public void KillCommand()
        {
            handler = null;
        }

        /*********************************************************
         * 
         * Auswertung der Ergebnisse von DAKOTA 3 in Menschenlesbare 
         * 
         * ******************************************************/
        public static string GetResponseDakota30(int eventId)
        {
            // Codes not listed fall to the default, e.g. 8 gives "Fehler - 8". 42 is also the code
            // Worker reports when it cannot run a process.
            switch (eventId)
            {

                case 0:
                    return "Alle Dateien verarbeitet, bzw. Schlüssel erfolgreich eingelesen, bzw. alle Dateien erfolgreich entschlüsselt, ohne Fehler beendet";

                case 1:
                    return "Alle Dateien verarbeitet, Zertifikat läuft in der angegebenen Frist ab, ohne Fehler beendet";

                case 2:
                    return "Keine Daten zur Verarbeitung bzw. keine Daten zur Entschlüsselung vorhanden, ohne Fehler beendet";

                case 3:
                    return "Keine Daten zur Verarbeitung vorhanden, ohne Fehler beendet, Zertifikat läuft demnächst ab";

                case 4:
                    return "Eine oder mehrere Dateien konnten nicht verarbeitet bzw. entschlüsselt werden";

                case 5:
                    return "Eine oder mehrere Dateien konnten nicht verarbeitet werden, Zertifikat läuft demnächst ab";

                case 6:
                    return " Aktion vom Anwender abgebrochen";

                case 7:
                    return "Aktion vom Anwender abgebrochen, Zertifikat läuft demächst ab";

                case 9:
                    return "Antrag am Trust Center gestellt, noch nicht schlüsselfertig";

                case 10:
                    return "DAKOTA noch nicht schlüsselfertig konfiguriert";

                case 14:
                    return "Falscher Programmaufruf";

                case 16:
                    return "Interner Fehler";

                case 18:
                    return "Programm ist bereits geladen";

                case 30:
                    return "Die Lizenz ist nicht registriert.";

                case 40:
                    return "Verbindung zum Stammdatenupdateserver war nicht möglich.";

                case 41:
                    return "Verbindung zum Stammdatenupdateserver war wiederholt nicht möglich.";

                case 42:
                    return "Allgemeiner Fehler";

                case 50:
                    return " Der Stammdatenserver wurde seit mehr als 10 Tage nicht erreicht und daher wurde die Lizenz gesperrt ";
                case 90:
                    return "Es liegt ein fertiges Zertifikat vor und es wurde erfolgreich ein Nachfolgezertifikat beantragt";
                case 91:
                    return "Es liegt ein fertiges Zertifikat vor und es wurde erfolgreich ein Nachfolgezertifikat beantragt, aktives Zertifikat läuft in der angegebenen Frist ab";
                case 100:
                    return "Es ist seit längeren kein Stammdatenupdate durchgeführt worden";
                case 101:
                    return "Es ist seit längeren kein Stammdatenupdate durchgeführt worden und Ihr Zertifikat läuft demnächst ab";
                case 200:
                    return "Es ist seit längeren keine Schlüsselsicherung durchgeführt worden";
                case 300:
                    return "Es ist seit längeren kein Stammdatenupdate und Schlüsselsicherung durchgeführt worden";
                case 301:
                    return "Es ist seit mehreren Tagen kein Stammdatenupdate durchgeführt worden und seit x-Tagen keine Schlüsselsicherung durchgeführt worden ,  Zertifikat läuft in der angegebenen Frist ab, ohne Fehler beendet.";

                default:
                    return "Fehler - " + eventId;
            }
        }

        /*
		 * Installationsanweisungen Setup
		 * 
		 * .exe-Datei Rückgabewerte
		 * 
		 * Code        Fehlermeldung
		 * SETUP:
		 *      0  --> Installation erfolgreich
		 *     -1  --> Benutzer verfügt nicht über Administratorrechte
		 *     -2  --> Update abgebrochen
		 *     -3  --> Das Microsoft .NET Framework konnte nicht installiert werden!
		 *     -4  --> Erstinstallation wurde abgebrochen
		 *     -5  --> Installation fehlgeschlagen
		 *     -6  --> Installation fehlgeschlagen
		 *     -7  --> Neustart ist erforderlich
		 *     -8  --> Deinstallation fehlgeschlagen
		 * 
		 * Voraussetzungsprüfung:
		 *     -9  --> Microsoft Visual C++ Secure Runtime 8.0 (includes ATL and MFC) 
		 *             Service Pack 1 wurde installiert. Der Computer muss neu gestartet 
		 *             werden und das Setup erneut gestartet werden.
		 *
		 *     -10 --> Microsoft Visual C++ Secure Runtime 8.0 (includes ATL and MFC) 
		 *             Service Pack 1 konnte nicht installiert werden.
		 *
		 *     -11 --> Microsoft Visual C++ Secure Runtime 8.0 (includes ATL and MFC) 
		 *             Service Pack 1 konnte nicht installiert werden. Setup kann nicht 
		 *              fortgesetzt werden.
		 *
		 *     -12 --> Setup von Windows Installer 3.0 erfordert mind. Microsoft 
		 *             Windows 2000 oder höher. Setup kann nicht fortgesetzt werden.
		 *
		 *     -13 --> Setup von Windows Installer 3.0 erfordert mind. Service Pack 3 
		 *             oder höher. Setup kann nicht fortgesetzt werden.
		 *
		 *     -14 --> Microsoft Windows Installer 3.0 wurde installiert. 
		 *             Der Computer muss neu gestartet werden und das Setup erneut gestartet werden.
		 *
		 *     -15 --> Microsoft Windows Installer 3.0 wurde nicht installiert. Setup kann  
		 *             nicht fortgesetzt werden.
		 *
		 *     -16 --> Microsoft Windows Installer 3.0 wurde nicht installiert. Setup kann  
		 *             nicht fortgesetzt werden.
		 *
		 * Allgemeiner Fehler:      
		 *     42  --> Allgemeiner Fehler
		 *     
		 * Erklärung: 
		 * 
		 * Der am Setup übergebene Fehlercode ist gleichzeitig der .EXE-Rückgabewert 
		 * von Setup.exe.
		 * 
		 * 
		 * */
        public static string GetResponseSetup(int eventId)
        {
            // Covers 0, the negative setup codes and 42. -5 and -6 share a message, as do -15 and
            // -16; any other value gives "Fehler - " plus the code.
            switch (eventId)
            {

                case 0:
                    return "Installation erfolgreich";

                case -1:
                    return "Benutzer verfügt nicht über Administratorrechte";

                case -2:
                    return "Update abgebrochen";

                case -3:
                    return "Das Microsoft .NET Framework konnte nicht installiert werden!";

                case -4:
                    return "Erstinstallation wurde abgebrochen";

                case -5:
                    return "Installation fehlgeschlagen";

                case -6:
                    return "Installation fehlgeschlagen";

                case -7:
                    return "Neustart ist erforderlich";

                case -8:
                    return "Deinstallation fehlgeschlagen";

                case -9: // MSVC80 v1.00 & Service Pack 1 was installed. Restart needed. Please execute setup again.
                    return "Microsoft Visual C++ Secure Runtime 8.0 (includes ATL and MFC) Service Pack 1 wurde installiert. Der Computer muss neu gestartet werden und das Setup erneut gestartet werden.";

                case -10: // MSVC80 v1.00 & Service Pack 1 failed to install.
                    return "Microsoft Visual C++ Secure Runtime 8.0 (includes ATL and MFC) Service Pack 1 konnte nicht installiert werden.";

                case -11: // MSVC80 v1.00 & Service Pack 1 failed to install. Setup will now abort.
                    return "Microsoft Visual C++ Secure Runtime 8.0 (includes ATL and MFC) Service Pack 1 konnte nicht installiert werden. Setup kann nicht fortgesetzt werden.";

                case -12: // Windows Installer 3.0 setup request at least a Microsoft Windows 2000 or higher. Setup will now abort.
                    return "Setup von Windows Installer 3.0 erfordert mindestens Microsoft Windows 2000 oder höher. Setup kann nicht fortgesetzt werden.";

                case -13: // Windows Installer 3.0 setup request at least a XP sp3 or higher. Setup will now abort.
                    return "Setup von Windows Installer 3.0 erfordert mindestens Service Pack 3 oder höher. Setup kann nicht fortgesetzt werden.";

                case -14: // Windows Installer 3.0 was installed. Restart needed. Please execute setup again.
                    return "Microsoft Windows Installer 3.0 wurde installiert. Der Computer muss neu gestartet werden und das Setup erneut gestartet werden.";

                case -15: // Windows Installer 3.0 failed to install.
                    return "Microsoft Windows Installer 3.0 wurde nicht installiert. Setup kann nicht fortgesetzt werden.";

                case -16: // Windows Installer 3.0 failed to install. Setup will now abort.
                    return "Microsoft Windows Installer 3.0 wurde nicht installiert. Setup kann nicht fortgesetzt werden.";

                case 42:
                    return "Allgemeiner Fehler";

                default:
                    return "Fehler - " + eventId;
            }
        }

        public static string GetResponseAssistentLE(int eventId)
        {
            // Covers only the six codes listed for AssistentLE; any other code, e.g. 20 from
            // dakota30, is read with the tool's own table.
            switch (eventId)
            {

                case 0:
                    return "Aktion erfolgreich; ohne Fehler beendet";

                case 6:
                    return "Aktion vom Anwender abgebrochen";

                case 14:
                    return "Falscher Programmaufruf";

                case 18:
                    return "DAKOTA ist bereits gestartet";

                case 20:
                    return "Fehler beim Anlegen der Sicherung";

                case 42:
                    return "Allgemeiner Fehler";

                default:
                    return "Fehler - " + eventId;
            }
        }

        /**
         * Diese Methode setzt den Versandweg der Datei konfig.ini
         * 
         * @param key{String} - der zu ersetzte String 
         * @param data - der neue String
         * */
        public static bool ReplaceKonfig(string key, string data)
        {
            // Reads the whole file, replaces the first line containing key with key + data, and
            // rewrites the file. Any exception is logged and gives false. Example: key "abc=" and
            // data "2" turn the line "  abc=1;x" into "abc=2", dropping the leading spaces and
            // trailing text.
            try
            {
                Log.Verbose(TAG, "replace konfig");
                string line = null;
                List<string> lineReadArray = new List<string>();
                const string PATH = @"C:\dakotale\system\konfig.ini";
                StreamReader sr = File.OpenText(PATH);


                // All lines are read into memory first, because CreateText below truncates the
                // same path.
                while ((line = sr.ReadLine()) != null)
                {
                    lineReadArray.Add(line);
                }

                sr.Close();

                // foreach gives no position, so index counts one. After the replacement, break
                // leaves the loop at once; continuing after writing to the list would make the
                // enumerator throw.
                int index = 0;
                foreach (string current in lineReadArray)
                {
                    if (current.IndexOf(key) > -1)
                    {
                        // The whole line is replaced, not only the text after key.
                        lineReadArray[index] = key + data;
                        break;

                    }
                    index++;
                }

                // CreateText truncates the file before the lines are written back. WriteLine ends
                // every line with Environment.NewLine. If key was not found, the same lines are
                // written unchanged.
                StreamWriter sw = File.CreateText(PATH);
                foreach (string item in lineReadArray)
                {
                    sw.WriteLine(item);
                }

                sw.Close();
            }
            catch (System.Exception ex)
            {
                Log.Error(TAG, ex);
                return false;
            }

            return true;
        }
    }


    /// <summary>
    /// Runs one external process on its own thread and reports the exit code to the DakotaCommand
    /// that created it. fileName and arguments must be set before DoWork starts.
    /// </summary>
    class Worker
    {
        private const string TAG = "Worker";
        private string fileName;
        private string arguments;
        private DakotaCommand dakotaCommand;

        public Worker(DakotaCommand dakotaCommand)
        {
            this.dakotaCommand = dakotaCommand;
        }

        public void SetFileName(string fileName)
        {
            this.fileName = fileName;
        }

        public void setArguments(string arguments)
        {
            // Like setCommand, prefixes a space, so "-x" becomes " -x".
            this.arguments = ' ' + arguments;
        }
        public void setCommand(string fileName, string arguments)
        {
            this.fileName = fileName;
            // The leading space makes even an empty argument string a single space.
            this.arguments = ' ' + arguments;
        }

        /// <summary>
        /// Thread entry point. It blocks until the process exits, then calls back exactly once with
        /// its exit code, or with 42 on failure.
        /// </summary>
        public void DoWork()
        {

            try
            {
                // ExitCode is read inside the using block, before the Process is disposed.
                using (Process p = new Process())
                {
                    p.StartInfo.FileName = fileName;
                    p.StartInfo.Arguments = arguments;
                    // Start throws if the executable cannot be found or run; that lands in the
                    // catch below and is reported as 42.
                    p.Start();
                    p.WaitForExit();
                    int responseCode = p.ExitCode;
                    if (dakotaCommand != null)
                    {
                        dakotaCommand.CallHandler(responseCode);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Log.Error(TAG, ex);
                try
                {
                    // Any exception from Start, WaitForExit or the handler call reports 42 through
                    // the same path. The inner try keeps a failure of that report from escaping
                    // the thread.
                    if (dakotaCommand != null)
                    {
                        dakotaCommand.CallHandler(42);
                    }
                }
                catch (System.Exception dakex)
                {
                    Log.Error(TAG, dakex);
                }

            }


        }

    }
}
