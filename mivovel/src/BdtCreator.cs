/*
 * Turns a BdtData object into BDT text: a series of records whose lines each hold a three-digit
 * line length, a four-digit field number and a value, ended by CR LF. createBDT builds the records
 * in a fixed order, gathering each record's fields as BdtValue objects and handing every finished
 * record to FillList, which drops empty optional fields, writes the record's total length into its
 * 8100 field and runs the per-field checks. Section headings and check failures collect in
 * logList, which ReadLogData joins and WriteLogFile saves. WriteFile stores the created text in
 * Windows-1252.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace mivovel
{
    /// <summary>
    /// Only the check log lives between calls. Every createBDT call builds its records in local
    /// lists, so the returned text depends only on the argument and the clock. logList keeps
    /// growing from call to call, because nothing in the class clears it.
    /// </summary>
    class BdtCreator
    {
        /// <summary>
        /// The class name, passed as the first argument of every Log call in this class.
        /// </summary>
        private static string TAG = typeof(BdtCreator).Name;

        /// <summary>
        /// Receives set headings and patient lines from LogData, and check messages from
        /// BdtValue.CheckData, which reaches it through the creator passed in. ReadLogData turns it
        /// into one string. It is created once in the constructor and is only ever appended to.
        /// </summary>
        List<string> logList;
        /// <summary>
        /// Every BdtValue carries one of these flags. CheckNeedField writes an M field even when
        /// its value is null or empty, while K, m and k fields are written only when they hold at
        /// least one character. Any other flag string leaves the field out.
        /// </summary>
        private const string M_BDT = "M"; // MUSS-Feld
        private const string K_BDT = "K"; // KANN-Feld
        private const string m_BDT = "m"; // MUSS-bedingtes-Feld
        private const string k_BDT = "k"; // KANN-bedingtes-Feld

        /// <summary>
        /// Kinds of log entry understood by LogData: a set heading, a patient line, a field marker
        /// that LogData ignores, a missing-content message and a plain comment.
        /// </summary>
        private const int TYP_PERSON = 0;
        private const int TYP_SET = 1;
        private const int TYP_FIELD = 2;
        private const int TYP_MSG = 3;
        private const int TYP_COMMENT = 4;

        /// <summary>
        /// Value types for BdtValue.CheckData. A date is checked only for a length of 8, a number
        /// must be all digits, and a float must be digits with an optional dot part. A string gets
        /// no format check, only the length bounds.
        /// </summary>
        private const int T_DATE = 0;
        private const int T_NUM = 1;
        private const int T_STRING = 2;
        private const int T_FLOAT = 3;



        /// <summary>
        /// One field of a record: its four-digit number, its value and its flag, plus optional
        /// check settings set through SetVal. FillList uses GetCount to size the record, ToString
        /// to produce the line, and CheckData to log any value that breaks its settings.
        /// </summary>
        private class BdtValue
        {
            /// <summary>
            /// The properties are writable because FillList replaces the 8100 placeholder value
            /// after the whole record has been sized.
            /// </summary>
            public string mFieldNumber { get; set; }
            public string mValue { get; set; }
            public string mFlag { get; set; }

            /// <summary>
            /// Length bounds for CheckData, counted in characters. A bound of 0 switches that side
            /// of the check off, so a field built without SetVal is never length-checked.
            /// </summary>
            private int min = 0;
            private int max = 0;
            /// <summary>
            /// Defaults to T_STRING, which means no format check. With min and max also at 0, a
            /// field built without SetVal passes CheckData whatever its value.
            /// </summary>
            private int type = T_STRING;
            /// <summary>
            /// Description added to check messages. SetVal stores it behind " | ", so a log line
            /// reads field, message, description and flag, separated by bars.
            /// </summary>
            private string text = "";

            public BdtValue(string fieldNumber, string value, string flag)
            {
                mFieldNumber = fieldNumber;
                mValue = value;
                mFlag = flag;
            }

            public override string ToString()
            {
                // Builds the line as length, field number, value and CR LF. For field 8000 with
                // value "0020", GetCount gives 4 + 9 = 13, padded to "013", so the line is
                // "01380000020" plus CR LF, exactly 13 characters. A null value concatenates as
                // nothing.
                return (GetCount() + "").PadLeft(3, '0') + mFieldNumber + mValue + "\r\n";
            }

            /// <summary>
            /// FillList adds this up over every written field of a record to get the record size,
            /// so it must stay equal to the length of the line that ToString produces.
            /// </summary>
            public int GetCount()
            {
                // The 9 covers the 3 length digits, 4 field-number digits and 2 line-break
                // characters; it matches the "\r\n" that ends each line. A null value, which an M
                // field still writes, counts as empty.
                return ((mValue ?? "").Length + 9);
            }

            /// <summary>
            /// Decides whether FillList writes the field and counts it into the record size. An
            /// empty K, m or k field vanishes completely, leaving no line and no size. An empty M
            /// field is still written, as a bare nine-character line.
            /// </summary>
            public Boolean CheckNeedField()
            {
                try
                {
                    if (mFlag.Equals(M_BDT))
                    {
                        return true;
                    }
                    else if (mFlag.Equals(K_BDT) || mFlag.Equals(m_BDT) || mFlag.Equals(k_BDT))
                    {
                        if (mValue != null && mValue.Length > 0)
                        {
                            return true;
                        }
                        return false;
                    }
                }
                catch (Exception e)
                {
                    // Reached when mFlag is null, because Equals is then called on null. The error
                    // is logged and the field is left out.
                    Log.Error(TAG, "error", e);
                }
                return false;
            }


            /// <summary>
            /// Returns the same object, so check settings can be chained onto the constructor
            /// inside one Add call. min and max count characters of the value; passing 0 skips that
            /// bound.
            /// </summary>
            public BdtValue SetVal(int min, int max, int type, string fieldText)
            {
                this.min = min;
                this.max = max;
                this.type = type;
                this.text = " | " + fieldText;
                return this;
            }

            /// <summary>
            /// Adds at most one message to creator.logList and never changes the value, so a
            /// failing field is still written. FillList calls this only for fields it writes. Empty
            /// optional fields are therefore never checked, while empty M fields are.
            /// </summary>
            public void CheckData(BdtCreator creator)
            {
                // A null value, which an M field can carry, produces no message at all. An empty
                // string does produce one: it fails any positive minimum and the number check.
                if (mValue == null)
                {
                    return;
                }

                int length = mValue.Length;
                bool err = false;
                string errText = "";

                // Dates are checked by length alone. "31.12.99" has 8 characters and passes. An
                // empty M date, such as a missing birth date, logs that its length of 0 is not 8.
                if (type == T_DATE) // T_DATE
                {
                    if (length != 8)
                    {
                        errText = errText + "Das Datum \"" + mValue + "\" (" + length + ") ist keine 8 Zeichen lang.";
                        err = true;
                    }
                }
                else
                {
                    bool checkMinMax = true;
                    if (type == T_FLOAT)
                    { // T_FLOAT
                        // The pattern allows digits with at most one dot and more digits after it,
                        // so "12.50" passes and "12,50" fails. It also matches an empty string and
                        // a lone dot. On failure the length bounds are skipped, so only one
                        // message is logged.
                        if (!System.Text.RegularExpressions.Regex.IsMatch(mValue, "^[0-9]*(?:\\.[0-9]*)?$"))
                        {
                            errText = errText + "Der Wert \"" + mValue
                                    + "\" ist keine Gleitkommazahl.";
                            err = true;
                            checkMinMax = false;
                        }
                    }
                    else if (type == T_NUM)
                    { //T_NUM
                        // At least one digit and nothing else is allowed. An empty M number, such
                        // as a missing patient number, logs "ist keine Zahl" and skips the length
                        // bounds; "12a" fails the same way.
                        if (!System.Text.RegularExpressions.Regex.IsMatch(mValue, "^\\d+$"))
                        {
                            errText = errText + "Der Wert \"" + mValue + "\" ist keine Zahl.";
                            err = true;
                            checkMinMax = false;
                        }
                    }
                    // Reached only when the format check passed or there was none. For example, a
                    // value "12345" with SetVal(7, 9, …) has length 5, which is below 7, so the
                    // minimum message is logged.
                    if (checkMinMax)
                    {
                        if (min > 0 && length < min)
                        {
                            errText = errText + "\"" + mValue + "\" (" + length
                                    + ") " + " ist kleiner als " + min + ".";
                            err = true;
                        }
                        if (max > 0 && length > max)
                        {
                            // This assigns rather than appends. errText is still empty whenever
                            // this block runs, and with min not above max only one of the two
                            // bounds can fail, so no earlier message is lost.
                            errText = "\"" + mValue + "\" (" + length
                                    + ") ist größer als " + max + ".";
                            err = true;
                        }
                    }
                }
                if (err)
                {
                    // Produces entries shaped like "** 3101 : <message> | Name Patient | M **".
                    // The bar in front of the description comes from the text stored by SetVal.
                    creator.logList.Add("** " + mFieldNumber + " : " + errText + text + " | " + mFlag + " **");
                }
            }
        }

        /// <summary>
        /// Creates the log list once. A single instance can serve several exports, and their log
        /// entries then follow one another in the same list.
        /// </summary>
        public BdtCreator()
        {
            logList = new List<string>();
        }


        /// <summary>
        /// Windows-1252 is the German Windows ANSI code page, so umlauts are written as one byte
        /// each and not as UTF-8, without a byte order mark. Returns false on any failure and
        /// writes the error to the log.
        /// </summary>
        public bool WriteFile(string text, string outputFilePath)
        {
            try
            {
                // WriteAllText creates or overwrites the file in one call. Characters that code
                // page 1252 cannot hold are replaced by the encoding's fallback rather than
                // raising an error, so true does not mean every character was kept.
                System.IO.File.WriteAllText(outputFilePath, text, Encoding.GetEncoding(1252));
                return true;
            }
            catch
            {
                Log.Error(TAG, "ERROR write BDT-File");
                return false;
            }
        }

        /// <summary>
        /// Saves the log beside the output file, not at outputFilePath itself. The directory part
        /// of the path is kept and a new name is built from the current time. Any failure is logged
        /// and swallowed, so the caller gets no signal.
        /// </summary>
        public void WriteLogFile(string outputFilePath, string logData)
        {
            try
            {
                string outputDir = System.IO.Path.GetDirectoryName(outputFilePath);
                // The name is precise only to the second. Two calls within the same second produce
                // the same name, and WriteAllText then overwrites the earlier log.
                string logFileName = "log_bdt_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".txt";
                // Uses Encoding.Default, unlike the fixed code page 1252 in WriteFile, so the
                // log's byte encoding can differ from the export's.
                System.IO.File.WriteAllText(outputDir + @"\" + logFileName, logData, System.Text.Encoding.Default);
            }
            catch (Exception ex)
            {
                Log.Error(TAG, "ERROR - can not write a log file", ex);
            }
        }

        /// <summary>
        /// Joins every entry of logList with Environment.NewLine, including one after the last
        /// entry. The blank entries that LogData puts before each set heading become empty lines.
        /// With no entries it returns an empty string.
        /// </summary>
        public string ReadLogData()
        {
            string logData = "";
            try
            {
                foreach (string log in logList)
                {
                    logData += log + Environment.NewLine;
                }
            }
            catch (Exception ex)
            {
                Log.Error(TAG, "ERROR - can not read the log data", ex);
            }
            return logData;
        }

        /// <summary>
        /// Builds the whole export. The 0020 header goes straight into endList. The 0022, 0010,
        /// invoice, 6100 and 6200 records and the closing 0023 record go into bodyList, which is
        /// then appended to endList, followed by the 0021 trailer. Only bodyList rows enter the
        /// control number. Returns the joined lines, or an empty string on any exception.
        /// </summary>
        public string createBDT(BdtData bdtData)
        {
            try
            {
                // bodyList and endList collect finished lines. bdtValueList holds the fields of
                // the record being built and is replaced after each FillList call.
                List<string> bodyList = new List<string>();
                List<string> endList = new List<string>();
                List<BdtValue> bdtValueList = new List<BdtValue>();

                DateTime currentDateTime = DateTime.Now;
                // Starts this export's part of the log with a timestamp comment; entries from
                // earlier calls on the same instance stay above it.
                LogData("Zeit: " + currentDateTime.ToString("dd.MM.yyyy HH:mm:ss"), TYP_COMMENT);


                //1. Satz: Datenträgerheader
                LogData("20 - Datenträger-Header", TYP_SET);
                // Header record 0020. Its lines go to endList rather than bodyList, so they stay
                // outside the control number computed later.
                bdtValueList.Add(new BdtValue("8000", "0020", M_BDT));
                bdtValueList.Add(new BdtValue("8100", "xxxxx", M_BDT)); // xxxxx = Auto fill

                if (bdtData == null)
                {
                    Log.Info(TAG, "is null");
                }

                bdtValueList.Add(new BdtValue("9100", bdtData.general.doctorNumberSender, M_BDT) // Arztnummer des Absenders / der abrechnenden Praxis
                   .SetVal(7, 9, T_NUM, "Arztnummer des Absenders / der abrechnenden Praxis"));
                // Read once here, so 9103 and 9602 share one instant. 9103 takes it as ddMMyyyy
                // and 9602 as HHmmssff, hours down to hundredths of a second, eight digits each.
                DateTime currentTime = DateTime.Now;
                string date = currentTime.ToString("ddMMyyyy");
                bdtValueList.Add(new BdtValue("9103", date, M_BDT) // Datum der Erstellung
                   .SetVal(8, 8, T_DATE, "Datum der Erstellung TTMMJJJJ"));
                bdtValueList.Add(new BdtValue("9105", "001", M_BDT)); // Nummer der Datei
                bdtValueList.Add(new BdtValue("9106", "2", M_BDT)); // Verfahrenscode

                // Sizes and writes the header. With a 7-digit doctor number the fields measure 13,
                // 14, 16, 17, 12 and 10 characters, so 8100 becomes "00082".
                FillList(bdtValueList, endList);

                // A fresh list per record is required. FillList writes the size of its whole input
                // list into the 8100 field, so reusing the list would merge two records' sizes and
                // print the earlier lines a second time.
                bdtValueList = new List<BdtValue>();

                //2. Satz: Datenpaketheader
                LogData("22 - Datenpaket-Header", TYP_SET);
                // Record 0022 is the first record in bodyList, so its lines are the first counted
                // into the control number.
                bdtValueList.Add(new BdtValue("8000", "0022", M_BDT));
                bdtValueList.Add(new BdtValue("8100", "xxxxx", M_BDT));
                bdtValueList.Add(new BdtValue("9210", "10/93", M_BDT)); // Version der Satzarten
                bdtValueList.Add(new BdtValue("9213", "02/94", M_BDT)); // Version Datennachweis
                bdtValueList.Add(new BdtValue("9600", "2", M_BDT)); // Typ des Paketes = Abrechnung
                // An M field with an empty value is still written, as the nine-character line
                // "0099601" plus CR LF.
                bdtValueList.Add(new BdtValue("9601", "", M_BDT)); // Vorsatz Paket-Nr. d. zugeh. Quittung
                bdtValueList.Add(new BdtValue("9602", currentTime.ToString("HHmmssff"), M_BDT)); // Uhrzeit d. Paketerstell.

                FillList(bdtValueList, bodyList);
                bdtValueList = new List<BdtValue>();

                // 3. Satz: Datenpaket-Identifikation
                LogData("10 - Praxisdaten", TYP_SET);
                // Record 0010 with the practice data. All of its fields go into one list, so its
                // 8100 value covers every doctor pair and free category added below.
                bdtValueList.Add(new BdtValue("8000", "0010", M_BDT));
                bdtValueList.Add(new BdtValue("8100", "xxxxx", M_BDT));
                bdtValueList.Add(new BdtValue("0101", bdtData.general.kbvNumber, M_BDT) // KBV-Prüfnummer
                   .SetVal(7, 7, T_NUM, "KBV-PrüfNummer"));
                bdtValueList.Add(new BdtValue("0102", bdtData.general.softwareResponsible, M_BDT) // Softwareverantwortlicher
                  .SetVal(1, 70, T_STRING, "Softwareverantwortlicher / Verantwortliche Firma"));
                bdtValueList.Add(new BdtValue("0103", bdtData.general.softwareName, M_BDT) // Softwarename
                  .SetVal(1, 70, T_STRING, "Name der zugelassenen Software"));
                bdtValueList.Add(new BdtValue("0104", bdtData.general.hardwareName, M_BDT) // Hardwarename
                  .SetVal(1, 70, T_STRING, "Hardware | M"));
                bdtValueList.Add(new BdtValue("0201", bdtData.general.establishmentNo, M_BDT) // Arztnummer der Praxis
                  .SetVal(7, 9, T_NUM, "Arztnummer (7 bis 9 Stellen)"));
                bdtValueList.Add(new BdtValue("0202", bdtData.general.practiceTyp, M_BDT) // Kennzeichen der Praxis
                  .SetVal(1, 1, T_NUM, "Praxistyp"));

                // Each doctor adds a 0203 name and a 0204 group line, in list order; an empty list
                // adds neither. Both are M fields: an empty name is written and reported as
                // shorter than 1, while a null one is written as a bare line with no message.
                foreach (BdtData.General.Doctor doc in bdtData.general.doctorList)
                {
                    bdtValueList.Add(new BdtValue("0203", doc.name, M_BDT) // Arztname
                      .SetVal(1, 70, T_STRING, "Name des Arztes/der Ärzte"));
                    bdtValueList.Add(new BdtValue("0204", doc.groupVerbal, M_BDT) // verbale Angabe der Arztgruppe
                      .SetVal(1, 70, T_STRING, "Arztgruppe verbal"));
                }
                bdtValueList.Add(new BdtValue("0205", bdtData.general.practiceStreet, M_BDT) // Praxisstrasse
                  .SetVal(1, 70, T_STRING, "Straße der Praxisadresse"));
                bdtValueList.Add(new BdtValue("0206", bdtData.general.practiceZipCity, M_BDT) // Praxisort mit PLZ
                  .SetVal(1, 70, T_STRING, "PLZ, Ort der Praxisadresse"));
                // Flag m: the field appears only when doctorIndicator holds text. Otherwise it is
                // left out, with no line and no message.
                bdtValueList.Add(new BdtValue("0207", bdtData.general.doctorIndicator, m_BDT) // Arztkennzeichen
                  .SetVal(1, 70, T_STRING, "Arzt mit Leistungskennzeichen")); // nur bei MVZ
                bdtValueList.Add(new BdtValue("0208", bdtData.general.practicePhoneNumber, M_BDT) // Telefonnr.
                  .SetVal(1, 70, T_STRING, "Telefonnummer Praxis"));
                bdtValueList.Add(new BdtValue("0209", bdtData.general.practiceFaxNumber, K_BDT) // Telefaxnr.
                  .SetVal(0, 70, T_STRING, "Telefaxnummer Praxis"));
                bdtValueList.Add(new BdtValue("0210", bdtData.general.practiceModemNumber, K_BDT) // Modemnr.
                  .SetVal(0, 70, T_STRING, "ModemNummer Praxis"));
                // The doctor count is added only for practice types "2" and "3". Its value is the
                // number of entries in doctorList, written as decimal text.
                if (bdtData.general.practiceTyp.Equals("2") || bdtData.general.practiceTyp.Equals("3"))
                {
                    bdtValueList.Add(new BdtValue("0225", bdtData.general.doctorList.Count + "", m_BDT) // Anzahl Ärzte
                     .SetVal(2, 2, T_NUM, "Anzahl Ärzte in der Praxis")); // nur bei MVZ/BAG
                }

                // FeldInhalt für FreieKategorie 3
                int fKNr = 249;
                // Free categories take field numbers in pairs from 0250 upward. The first
                // category's name goes to 0250 and all its texts to 0251; the second uses 0252 and
                // 0253. Each category uses two numbers even when its text list is empty. The "0"
                // prefix turns the three-digit counter into four digits.
                foreach (BdtData.General.FreeCat freeCat in bdtData.general.freeCatList)
                {
                    fKNr = fKNr + 1;
                    bdtValueList.Add(new BdtValue("0" + fKNr, freeCat.name, K_BDT) // Inhalt der Kategorie
                       .SetVal(0, 70, T_STRING, "Name der freien Kategorie"));
                    fKNr = fKNr + 1;
                    foreach (string text in freeCat.textList)
                    {
                        bdtValueList.Add(new BdtValue("0" + fKNr, text, K_BDT) // Inhalt der Kategorie
                           .SetVal(0, 70, T_STRING, "Inhalt der freien Kategorie"));
                    }
                }

                // One FillList call covers the whole 0010 record, so its 8100 value counts every
                // field written above, including the repeated doctor and category lines.
                FillList(bdtValueList, bodyList);
                bdtValueList = new List<BdtValue>();


                // 4. Satz: Abrechnung
                foreach (BdtData.Patient patient in bdtData.patientList)
                {
                    // Every invoice of every patient is written before any 6100 or 6200 record,
                    // because the patient list is walked twice: here for invoices, and below for
                    // master and treatment data.
                    foreach (BdtData.Invoice inv in patient.invoiceList)
                    {
                        // Each invoice becomes its own record, already sized by FillList inside
                        // CreateAbrechnung. An invoice with a null or empty type yields no lines.
                        List<string> bodyAbrechnungList = CreateAbrechnung(bdtData.general, patient.personPatient, inv);
                        foreach (string rowA in bodyAbrechnungList)
                        {
                            bodyList.Add(rowA);
                        }
                    }
                }


                // 5. Satz: Patientenstamm
                foreach (BdtData.Patient patient in bdtData.patientList)
                {
                    // For each patient, the 6100 master record is followed directly by that
                    // patient's 6200 treatment record, if there is one.
                    List<string> bodyAbrechnungList = CreatePersonData(patient.personPatient, patient.medicalRecord);
                    foreach (string rowA in bodyAbrechnungList)
                    {
                        bodyList.Add(rowA);
                    }

                    // 6. Satz: Behandlungsdaten
                    bodyAbrechnungList = CreateTreatmentData(patient.personPatient, patient.treatmentDataList);
                    // CreateTreatmentData returns null when the patient has no treatment data, and
                    // then nothing is added.
                    if (bodyAbrechnungList != null)
                    {

                        foreach (string rowA in bodyAbrechnungList)
                        {
                            bodyList.Add(rowA);
                        }
                    }
                }

                // Sätze zusammenzählen (von .. bis) 8100 bis  8900
                // Summe der Leistungsdatensätze + 56

                // Bildung Control-Number:
                int generalCount = 0;

                // Adds up the three-digit length prefix of each body line, which FillList has
                // already computed. The total equals the character count of bodyList, CR LF pairs
                // included.
                foreach (string bodyRow in bodyList)
                {
                    try
                    {
                        // Substring(0, 3) reads only the first three characters, so the sum is
                        // right only while every line is at most 999 characters long. A prefix
                        // that does not parse is skipped by the empty catch.
                        string lengthText = bodyRow.Substring(0, 3);
                        generalCount = generalCount + Int32.Parse(lengthText);
                    }
                    catch { }
                }

                // 56 equals the size of the 0023 record built below: 13 for 8000, 14 for 8100, 17
                // for the eight-digit 9202 and 12 for 9203. The control number thus covers
                // bodyList together with that closing record.
                generalCount = generalCount + 56;
                string controlNumber = generalCount + "";

                bdtValueList = new List<BdtValue>();

                // 23. Satz: Datenpaket-Abschluß
                LogData("23 - Datenpaket-Abschluss", TYP_SET);
                bdtValueList.Add(new BdtValue("8000", "0023", M_BDT));
                bdtValueList.Add(new BdtValue("8100", "xxxxx", M_BDT));
                // For a body totalling 1000 characters, the control number is 1056, written as
                // "00001056".
                bdtValueList.Add(new BdtValue("9202", controlNumber.PadLeft(8, '0'), M_BDT)); // Datensatzkontrolle
                bdtValueList.Add(new BdtValue("9203", "001", M_BDT)); // Paketnummer


                FillList(bdtValueList, bodyList);
                bdtValueList = new List<BdtValue>();

                // bodyList, now ending with the 0023 record, follows the 0020 header already in
                // endList.
                foreach (string row in bodyList)
                {
                    endList.Add(row);
                }

                bdtValueList = new List<BdtValue>();

                //21. Satz: Datenträgerabschluß
                LogData("21 - Datenträger-Abschluss", TYP_SET);
                bdtValueList.Add(new BdtValue("8000", "0021", M_BDT));
                // This literal matches what FillList computes anyway: 13 for 8000 plus 14 for 8100
                // is 27. FillList overwrites it with the same "00027".
                bdtValueList.Add(new BdtValue("8100", "00027", M_BDT));


                // The trailer goes into endList after the body, so it stays outside the control
                // number.
                FillList(bdtValueList, endList);

                bdtValueList = new List<BdtValue>();

                string endData = "";

                // Every line already ends in CR LF, so plain concatenation gives the file text.
                foreach (string row in endList)
                {
                    endData = endData + row;
                }

                return endData;
            }
            catch (Exception exc)
            {
                // Any exception while building lands here, for example one from a null list or
                // member in bdtData. It is logged and the method returns an empty string, so
                // partial output is never returned.
                Log.Error(TAG, "ERROR", exc);
            }
            return "";
        }

        /// <summary>
        /// Builds one invoice record whose 8000 value is the invoice type itself. Which fields
        /// appear depends on that type: 0191 gets accident fields, 0190 and 0199 get invoice
        /// fields, and all other types get the billing block, with 0199 taking part in most groups.
        /// Returns the record's lines, or an empty list when the type is null or empty.
        /// </summary>
        List<string> CreateAbrechnung(BdtData.General general, BdtData.PersonPatient personal, BdtData.Invoice abrechnung)
        {
            List<BdtValue> bdtValueList = new List<BdtValue>();

            string type = abrechnung.type;

            String logText = "";
            // Compared from the constant side, so a null type reaches the null check further down.
            if ("0101".Equals(type))
            {
                logText = type + " - Ärztliche Behandlung";
            }
            else if ("0102".Equals(type))
            {
                logText = type + " - Überweisungsfall";
            }
            else if ("0103".Equals(type))
            {
                logText = type + " - Belegärztliche Behandlung";
            }
            else if ("0104".Equals(type))
            {
                logText = type + " - Notfalldienst/Vertretung/Notfall";
            }
            else if ("0190".Equals(type))
            {
                logText = type + " - Privatabrechnung";
            }
            else if ("0191".Equals(type))
            {
                logText = type + " - BG-Abrechnung";
            }
            else if ("0199".Equals(type))
            {
                logText = type + " - Unstrukturierte Fälle";
            }
            // An unknown type leaves logText empty, so the heading shows no name. The record is
            // still built, with that type in 8000.
            LogData(logText, TYP_SET);
            // These log entries are added before the type check. Even an invoice skipped for a
            // null or empty type leaves its heading and patient line in the log.
            LogData(personal.patientNumber + " : " + personal.lastName + ", " + personal.firstName, TYP_PERSON);

            // Patienten-Stammdaten Fall

            LogData("3000", TYP_FIELD);

            // A null or empty type ends here, with no record and no check message. Every later
            // type.Equals call relies on type being non-null.
            if (type == null)
            {
                return new List<string> { };
            }
            else
            {
                if (type.Length < 1)
                {
                    return new List<string> { };
                }
            }



            // type wird als Send-Flag angegeben
            // als Satzart gelten alle 0xxx-Nummern
            bdtValueList.Add(new BdtValue("8000", type, M_BDT));
            // FillList later replaces this placeholder with the size of the whole invoice record.
            // That size also includes every service, fee and diagnosis line added further down.
            bdtValueList.Add(new BdtValue("8100", "xxxxx", M_BDT));
            bdtValueList.Add(new BdtValue("3000", personal.patientNumber, M_BDT) // Patientennummer
              .SetVal(1, 10, T_NUM, "Patientennummer/-kennung"));
            bdtValueList.Add(new BdtValue("3100", personal.nameAffix, K_BDT) // Namenszusatz/Vorsatzwort
              .SetVal(0, 10, T_STRING, "Namenszusatz/Vorsatzwort Patient"));
            bdtValueList.Add(new BdtValue("3101", personal.lastName, M_BDT) // Patienten-Nachname
              .SetVal(1, 28, T_STRING, "Name Patient"));
            bdtValueList.Add(new BdtValue("3102", personal.firstName, M_BDT) // Patienten-Vorname
              .SetVal(1, 28, T_STRING, "Vorname Patient"));
            bdtValueList.Add(new BdtValue("3103", personal.birthDay, M_BDT) // Geburtsdatum
              .SetVal(8, 8, T_DATE, "Geburtsdatum Patient / TTMMJJJJ"));
            bdtValueList.Add(new BdtValue("3104", personal.patientTitle, K_BDT) // Titel Patient
              .SetVal(0, 15, T_STRING, "Titel Patient"));

            // The first character decides where the insurance number goes. A null or empty number
            // goes to 3105 with flag m, so it is dropped. A number starting with a digit, such as
            // "123456", goes to 3105. Anything else, such as "A123456789", sets eGK and is written
            // later as 3119 with flag M.
            int IKNR;
            bool eGK = false;
            if (personal.insuranceNo == null || personal.insuranceNo.Length<1)
            {
                bdtValueList.Add(new BdtValue("3105", personal.insuranceNo, m_BDT) // Versichertennummer
                 .SetVal(1, 70, T_STRING, "Versichertennummer Patient"));
            }
            else if (Int32.TryParse(personal.insuranceNo.Substring(0, 1), out IKNR))
            {
                bdtValueList.Add(new BdtValue("3105", personal.insuranceNo, m_BDT) // Versichertennummer
                 .SetVal(1, 70, T_STRING, "Versichertennummer Patient"));
            }
            else
            {
                eGK = true;
            }

            // Null parts concatenate as empty strings, so with no zip and no city the value is a
            // single space. That counts as content for a K field, so it is written.
            bdtValueList.Add(new BdtValue("3106", personal.zip + " " + personal.city, K_BDT) // Postleitzahl/Wohnort
              .SetVal(0, 30, T_STRING, "Wohnort Patient"));
            bdtValueList.Add(new BdtValue("3107", personal.street + " " + personal.streetNumber, K_BDT) // Strassenbezeichnung
              .SetVal(0, 28, T_STRING, "Straße Patient"));
            bdtValueList.Add(new BdtValue("3108", personal.insuranceStatus, M_BDT) // Versichertenart
              .SetVal(1, 1, T_NUM, "Versichertenart Patient"));
            bdtValueList.Add(new BdtValue("3110", personal.sex, K_BDT) // Geschlecht
              .SetVal(0, 1, T_NUM, " Geschlecht Patient"));
            // 3119 comes after 3110 in the record and is written only when eGK was set above.
            if (eGK)
            {
                bdtValueList.Add(new BdtValue("3119", personal.insuranceNo, M_BDT) // Versichertennummer
                 .SetVal(1, 70, T_STRING, "Versicherten_ID (eGK)"));
            }

            //KASSENSPEZIFIK
            if (type.Equals("0191")) {
                // Type 0191 adds the employer and the accident insurer here, between the patient's
                // fields and the main insured person's fields. 3152 is an M field, so it is
                // written even when empty.
                bdtValueList.Add(new BdtValue("3150", personal.employer, K_BDT) // Arbeitgeber
                    .SetVal(0, 70, T_STRING, "Arbeitgeber"));
                bdtValueList.Add(new BdtValue("3152", personal.accidentInsuranceId, M_BDT) // Bezeichnung d. Unfallversicherungs
                    .SetVal(1, 70, T_STRING, "Bezeichnung des Unfallversicherungsträgers"));
            }

            // Patienten-Stammdaten Hauptversicherter
            bdtValueList.Add(new BdtValue("3201", personal.mainLastName, k_BDT) // Name Hauptversicherter
              .SetVal(0, 28, T_STRING, "Name Hauptversicherter"));
            bdtValueList.Add(new BdtValue("3202", personal.mainFirstName, k_BDT) // Vorname Hauptversicherter
              .SetVal(0, 28, T_STRING, "Vorname Hauptversicherter"));
            bdtValueList.Add(new BdtValue("3203", personal.mainBirthDay, k_BDT) // Geburt Hauptversicherter
              .SetVal(8, 8, T_DATE, "Geburtsdatum Hauptversicherter"));

            // With a null zip and city this is " ", one character, so the length test below leaves
            // the field out. "12345 X", with 7 characters, would pass.
            String wohnort = personal.mainZip + " " + personal.mainCity;


            if (wohnort.Length > 3)
            {
                bdtValueList.Add(new BdtValue("3204", (personal.mainZip + " " + personal.mainCity), K_BDT) //Hauptversicherter
                  .SetVal(0, 30, T_STRING, "Wohnort Hauptversicherter / PLZ ORT"));
            }
            bdtValueList.Add(new BdtValue("3205", personal.mainStreet, K_BDT) // Strassenbezeichnung Hauptversicherter
              .SetVal(0, 28, T_STRING, "Straße + Hausnummer Hauptversicherter"));
            //KASSENSPEZIFIK
            if (type.Equals("0191"))
            {
                bdtValueList.Add(new BdtValue("3208", personal.phoneNumber, K_BDT) // Telefonnummer bei Unfall
               .SetVal(0, 70, T_STRING, "Tel. Verletzter"));
            }
            
            // The main insured person's sex is added to this record only for types 0190 and 0199.
            if (type.Equals("0190") || type.Equals("0199"))
            {
                bdtValueList.Add(new BdtValue("3210", personal.mainSex, K_BDT) // Geschlecht  Hauptversicherter
                  .SetVal(0, 1, T_NUM, "Geschlecht Hauptversicherter"));
            }

            // Patienten-Angaben zur Leistungsabrechnung
            LogData("4000", TYP_FIELD);


            // billing is used in nearly every branch below. The quarter 4101 is written for all
            // types when non-empty and is checked as exactly five digits.
            BdtData.Billing billing = abrechnung.billing;
            bdtValueList.Add(new BdtValue("4101", billing.quarter, K_BDT) // Quartal der Scheingültigkeit
              .SetVal(5, 5, T_NUM, "Quartal der Scheingültigkeit / QJJJJ"));
            
            // Type 0191 writes 4104 with flag M and 4106 with flag K here. The larger block below
            // skips 0190 and 0191 and writes them for the other types, with 4106 as M. So 4104
            // appears once for every type except 0190, which gets none.
            if (type.Equals("0191"))
            {
                bdtValueList.Add(new BdtValue("4104", personal.vkNumber, M_BDT) //für m mit A 0191
                 .SetVal(5, 5, T_NUM, "VKNR / Kassennummer"));
                bdtValueList.Add(new BdtValue("4106", billing.subSponserGroup, K_BDT) //ab G2.2
                  .SetVal(2, 2, T_NUM, "Kostenträgeruntergruppe"));
            }

            // This block runs for every type except 0190 and 0191: that is 0101 to 0104, 0199 and
            // any unrecognised type.
            if (!type.Equals("0190") && !type.Equals("0191"))
            {
                bdtValueList.Add(new BdtValue("4102", billing.issueDate, K_BDT) // Ausstellungsdatum
                  .SetVal(8, 8, T_DATE, "Ausstellungsdatum"));
                // The validity date is limited to 0101, 0102 and 0199, while the issue date above
                // covers the whole block.
                if (type.Equals("0101") || type.Equals("0102") || type.Equals("0199"))
                {
                    bdtValueList.Add(new BdtValue("4103", billing.validityDate, k_BDT) // Gültigkeitsdatum
                      .SetVal(8, 8, T_DATE, "Gültigkeitsdatum"));
                }
                bdtValueList.Add(new BdtValue("4104", personal.vkNumber, M_BDT) // VKNR
                  .SetVal(5, 5, T_NUM, "Kassennummer"));
                bdtValueList.Add(new BdtValue("4105", billing.office, k_BDT) // Geschäftsstelle
                  .SetVal(0, 70, T_STRING, "Geschäftsstelle"));
                bdtValueList.Add(new BdtValue("4106", billing.subSponserGroup, M_BDT) // Kostenträgeruntergruppe-Gruppe
                  .SetVal(2, 2, T_NUM, "Kostenträgeruntergruppe"));
                bdtValueList.Add(new BdtValue("4107", billing.billingCategory, M_BDT) // Abrechnungsart
                  .SetVal(1, 1, T_NUM, "Abrechnungsart"));
                bdtValueList.Add(new BdtValue("4109", billing.lastInputDate, m_BDT) // letzter Einlesetag
                  .SetVal(8, 8, T_DATE, "Letzter Einlesetag der VK / TTMMJJJJ"));
                bdtValueList.Add(new BdtValue("4110", billing.lastDayValidity, m_BDT) // letzter gültiger Tag
                  .SetVal(4, 4, T_NUM, "Bis-Datum der Gültigkeit / MMJJ"));
                // A null ik or one shorter than 2 characters gives an empty field, which the check
                // log reports.
                bdtValueList.Add(new BdtValue("4111", personal.ik == null || personal.ik.Length < 2 ? "" : personal.ik.Substring(2), M_BDT) // IKNR als Match
                  .SetVal(7, 7, T_NUM, "Krankenkassennummer (IK) (3. - 9. Stelle)"));
                bdtValueList.Add(new BdtValue("4112", personal.insuredStatus, m_BDT) // Versichertenstatus
                  .SetVal(4, 4, T_NUM, "Versichertenstatus"));
                bdtValueList.Add(new BdtValue("4113", personal.eastWestStatus, m_BDT) // OstWest-Status
                  .SetVal(1, 1, T_NUM, "Ost/West-Status"));
                bdtValueList.Add(new BdtValue("4121", billing.rulesRelatingToFees, M_BDT) // Gebührenordnung
                  .SetVal(1, 1, T_NUM, "Gebührenordnung"));
                // The billing area is added for 0101, 0103, 0104 and 0199, so 0102 and
                // unrecognised types skip it.
                if (type.Equals("0101") || type.Equals("0103") || type.Equals("0104") || type.Equals("0199"))
                {
                    bdtValueList.Add(new BdtValue("4122", billing.billingArea, M_BDT) // Abrechnungsgebiet
                   .SetVal(2, 2, T_NUM, "Abrechnungsgebiet"));
                }
                bdtValueList.Add(new BdtValue("4201", billing.sufferingCause, K_BDT) // Ursache des Leidens
                  .SetVal(1, 1, T_NUM, "Ursache des Leidens"));
                // Within this block, 4206 is left out only for type 0104.
                if (!type.Equals("0104"))
                {
                    bdtValueList.Add(new BdtValue("4206", billing.presumedBirthday, K_BDT) // vermutlicher Entbindungstag
                      .SetVal(8, 8, T_DATE, "MutmaBlicher Tag der Entbindung / TTMMJJJJ"));
                }
                // Types 0102 and 0199 add the referral fields. Each diagnosis and each text
                // becomes its own line, in list order, under one repeated field number. A null
                // list makes foreach throw, and the export then ends in createBDT's catch.
                if (type.Equals("0102") || type.Equals("0199"))
                {
                    foreach (string diag in billing.diagList)
                    {
                        bdtValueList.Add(new BdtValue("4207", diag, m_BDT) // Diagnose
                          .SetVal(1, 70, T_STRING, "Diagnose/Verdacht"));
                    }
                    foreach (string textT in billing.explanatoryTextTransfer)
                    {
                        bdtValueList.Add(new BdtValue("4209", textT, m_BDT) // erläuternder Text zur Überweisung
                          .SetVal(0, 70, T_STRING, "Erläuternder Text zur Überweisung"));
                    }
                    bdtValueList.Add(new BdtValue("4210", billing.checkboxLSR, K_BDT) // Ankreuzfeld LSR
                      .SetVal(0, 1, T_NUM, "Ankreuzfeld LSR"));
                    bdtValueList.Add(new BdtValue("4211", billing.checkboxTWI, K_BDT) // Ankreuzfeld twi
                      .SetVal(0, 1, T_NUM, "Ankreuzfeld twi"));
                    bdtValueList.Add(new BdtValue("4212", billing.checkboxABO_RH, K_BDT) // Ankreuzfeld ABO.RH
                      .SetVal(0, 1, T_NUM, "Ankreuzfeld ABO.RH"));
                    bdtValueList.Add(new BdtValue("4213", billing.checkboxAK, K_BDT) // Ankreuzfeld AK
                      .SetVal(0, 1, T_NUM, "Ankreuzfeld AK"));
                    // 4218 and 4220 are M fields, so they are written even when missing. An empty
                    // 4218 is reported as not a number and an empty 4220 as shorter than 1; a null
                    // value is written with no message.
                    bdtValueList.Add(new BdtValue("4218", billing.transferFormDoctorNumber, M_BDT) // Datum und Arztnummer Überweisungsormulars
                      .SetVal(7, 9, T_NUM, "Datum der Erstellung, bei Selbstausstellung Ersatzwert 0000000"));
                    bdtValueList.Add(new BdtValue("4220", billing.transferFromSection, M_BDT) // Angabe des Fachgruppenverbalanteils der arztnummer des Uberweisungsempfängers
                      .SetVal(1, 70, T_STRING, "Überweisung an Fachgruppe verbal oder Name des Arztes"));
                }
            }
            // The deduction flag 4230 is added for 0190 and 0199.
            if (type.Equals("0190") || type.Equals("0199"))
            {
                bdtValueList.Add(new BdtValue("4230", billing.legalDeductionsStationaryTreatment, K_BDT) // gesetzliche Abzug
                  .SetVal(1, 1, T_NUM, "Gesetzlicher Abzug zur stationären Behandlung gemäß § 6a GOÄ"));
            }
            // Each period is one 4233 line, an M field, checked as a number of exactly 16 digits.
            // Its description shows two TTMMJJJJ dates placed back to back.
            if (type.Equals("0103") || type.Equals("0190") || type.Equals("0199"))
            {
                foreach (string eintragSB in billing.stationaryTreatmentPeriods)
                {
                    bdtValueList.Add(new BdtValue("4233", eintragSB, M_BDT) // Angabe des Zeitraumes der stationären Behandlung
                      .SetVal(16, 16, T_NUM, "Stationäre Behandlung von ... bis ... / TTMMJJJJTTMMJJJJ"));
                }
            }
            if (type.Equals("0190") || type.Equals("0199"))
            {
                bdtValueList.Add(new BdtValue("4236", billing.stationaryTreatmentClass, K_BDT) // P) Angabe der Versorgungsstufe
                  .SetVal(1, 1, T_NUM, "Klasse bei stationärer Behandlung"));
                bdtValueList.Add(new BdtValue("4237", billing.hospitalName, K_BDT) // Angabe des Namens der Klinik
                  .SetVal(0, 70, T_STRING, "Krankenhausname"));
                bdtValueList.Add(new BdtValue("4238", billing.hospitalization, K_BDT) // Tage der Krankenhausaufnahme
                  .SetVal(3, 3, T_NUM, "Krankenhausaufenthalt / TTT"));
            }

            // Scheinuntergruppe
            if (!type.Equals("0191"))
            {
                // Written as an M field for every type except 0191. SetVal checks it only as a
                // two-character string.
                bdtValueList.Add(new BdtValue("4239", billing.billSubGroup, M_BDT) // Scheinuntergruppe
                  .SetVal(2, 2, T_STRING, "Scheinuntergruppe"));
            }


            // The further treating doctor, an M field, is added only for 0103 and 0199.
            if (type.Equals("0103") || type.Equals("0199"))
            {
                bdtValueList.Add(new BdtValue("4243", billing.furtherTreatingDoctor, M_BDT) // Angabe des Namens des Operateurs
                  .SetVal(1, 70, T_STRING, "Name des weiterbehandelnden Arztes"));
            }

            // For type 0191 only, accident, findings and incapacity fields follow in ascending
            // field order, then the invoice fields 4580 to 4605. Most are K or k and drop out when
            // empty. 4580 and 4601 are M and are always written.
            if (type.Equals("0191"))
            {
                bdtValueList.Add(new BdtValue("4500", billing.accidentDay, K_BDT) //9 bg Unfalltag obligatory only AOK
                  .SetVal(8, 8, T_DATE, "Unfalltag / TTMMJJJJ"));
                bdtValueList.Add(new BdtValue("4501", billing.accidentTime, K_BDT) //10 bg Unfallzeit obligatory only AOK
                  .SetVal(4, 4, T_NUM, "Uhrzeit Unfall / HHMM"));
                bdtValueList.Add(new BdtValue("4502", billing.arrivalsDate, K_BDT) //11 bg
                  .SetVal(8, 8, T_DATE, "Eintreffen Praxis / TTMMJJJJ"));
                bdtValueList.Add(new BdtValue("4503", billing.arrivalsTime, K_BDT) //12 bg
                  .SetVal(4, 4, T_NUM, "Uhrzeit Eintreffen Praxis / HHMM"));
                bdtValueList.Add(new BdtValue("4504", billing.startWorking, K_BDT) //13 bg
                  .SetVal(4, 4, T_NUM, "Beginn Arbeitszeit / HHMM"));
                bdtValueList.Add(new BdtValue("4505", billing.accidentPlace, K_BDT) //14 bg
                  .SetVal(0, 70, T_STRING, "Unfallort"));
                bdtValueList.Add(new BdtValue("4506", billing.employment, K_BDT) //15 bg
                  .SetVal(0, 70, T_STRING, "Beschäftigung als ..."));
                bdtValueList.Add(new BdtValue("4507", billing.employedSince, K_BDT) //16 bg
                  .SetVal(8, 8, T_DATE, "Beschäftigt seit / TTMMJJJJ"));
                bdtValueList.Add(new BdtValue("4508", billing.nationality, K_BDT) //17 bg
                  .SetVal(0, 70, T_STRING, "Staatsangehörigkeit"));
                bdtValueList.Add(new BdtValue("4509", billing.company, K_BDT) // Unternehmen
                  .SetVal(0, 70, T_STRING, "Unfallbetrieb"));
                foreach (string course in billing.courseOfAccident)
                {
                    bdtValueList.Add(new BdtValue("4510", course, K_BDT) //18 bg
                      .SetVal(0, 70, T_STRING, "Unfallhergang"));
                }
                foreach (string behavior in billing.behaviorOfinjured)
                {
                    bdtValueList.Add(new BdtValue("4512", behavior, K_BDT) //20 bg
                      .SetVal(0, 70, T_STRING, "Verhalten des Verletzten nach dem Unfal"));
                }
                bdtValueList.Add(new BdtValue("4513", billing.initialTreatment, K_BDT) //21 bg
                  .SetVal(8, 8, T_DATE, "Erstmalige Behandlung / TTMMJJJJ"));
                bdtValueList.Add(new BdtValue("4514", billing.treatmentBy, K_BDT) //22 bg
                  .SetVal(0, 70, T_STRING, "Behandlung durch"));
                bdtValueList.Add(new BdtValue("4515", billing.natureOfFirstTreatment, K_BDT) //23 bg
                  .SetVal(0, 70, T_STRING, "Art dieser ersten ärztlichen Behandlung"));
                bdtValueList.Add(new BdtValue("4520", billing.influenceOfAlcohol, K_BDT) //24 bg
                  .SetVal(1, 1, T_NUM, "Alkoholeinfluß "));
                foreach (String signsOfInfluenceOfAlcohol in billing.signsInfluenceOfAlcohol)
                {
                    bdtValueList.Add(new BdtValue("4521", signsOfInfluenceOfAlcohol, K_BDT) // Anzeichen des Alkoholeinflusses
                      .SetVal(0, 70, T_STRING, "Anzeichen des Alkoholeinflusses"));
                }
                bdtValueList.Add(new BdtValue("4522", billing.bloodCollection, K_BDT) //26 bg
                  .SetVal(1, 1, T_NUM, "Blutentnahme"));
                foreach (string result in billing.result)
                {
                    bdtValueList.Add(new BdtValue("4530", result, K_BDT) //27-36 bg
                      .SetVal(0, 70, T_STRING, "Befund"));
                }
                foreach (string xrayResult in billing.xrayResult)
                {
                    bdtValueList.Add(new BdtValue("4540", xrayResult, K_BDT) //38 bg
                      .SetVal(0, 70, T_STRING, "Röntgenergebnis"));
                }
                foreach (string firstcareAccidentInsuranceConsultant in billing.firstcareAccidentInsuranceConsultant)
                {
                    bdtValueList.Add(new BdtValue("4550", firstcareAccidentInsuranceConsultant, K_BDT) //39 bg
                      .SetVal(0, 70, T_STRING, "Art etwaiger Erstversorung durch D-Arzt"));
                }
                foreach (string pathologicalChanges in billing.pathologicalChangesRegardlessOfAccident)
                {
                    bdtValueList.Add(new BdtValue("4551", pathologicalChanges, K_BDT) //41 bg
                      .SetVal(0, 70, T_STRING, "Krankhafte Veränderungen unabhängig vom Unfall"));
                }
                bdtValueList.Add(new BdtValue("4552", billing.misgivingsDetails, K_BDT) //42 bg
                  .SetVal(1, 1, T_STRING, "Bedenken gegen Angaben"));
                foreach (string misgivingsType in billing.misgivingsType)
                {
                    bdtValueList.Add(new BdtValue("4553", misgivingsType, k_BDT) //43 bg
                      .SetVal(0, 70, T_STRING, "Art der Bedenken"));
                }
                bdtValueList.Add(new BdtValue("4554", billing.misgivingsAgainstAccident, K_BDT) //44 bg
                  .SetVal(1, 1, T_NUM, " Bedenken gegen Vorliegen eines Arbeitsunfalls"));
                foreach (string misgivingsType in billing.misgivingsAgainstAccidentType)
                {
                    bdtValueList.Add(new BdtValue("4555", misgivingsType, k_BDT) //45 bg
                      .SetVal(0, 70, T_STRING, " Art der Bedenken"));
                }
                bdtValueList.Add(new BdtValue("4560", billing.fitForWork, K_BDT) //46 bg
                  .SetVal(1, 1, T_NUM, "arbeitsfähig"));
                foreach (string fitForWorkFromDate in billing.fitForWorkFromDate)
                {
                    bdtValueList.Add(new BdtValue("4561", fitForWorkFromDate, k_BDT) //47 bg
                      .SetVal(8, 8, T_DATE, "wieder arbeitsfähig ab ... / TTMMJJJJ"));
                }
                bdtValueList.Add(new BdtValue("4562", billing.incapacityCertificate, k_BDT) //48 bg
                  .SetVal(1, 1, T_NUM, "AU-Bescheinigung ausgestellt"));
                bdtValueList.Add(new BdtValue("4570", billing.requiredSpecialTreatment, K_BDT) //49 bg
                  .SetVal(1, 1, T_NUM, "Besondere Heilbehandlung erforderlich"));
                bdtValueList.Add(new BdtValue("4571", billing.specialTreatmentBy, k_BDT) //50 bg
                  .SetVal(1, 1, T_NUM, "Besondere Heilbehandlung durch"));
                foreach (string addresseTreatedDoctor in billing.addresseTreatedDoctor)
                {
                    bdtValueList.Add(new BdtValue("4572", addresseTreatedDoctor, k_BDT) //51 bg
                      .SetVal(0, 70, T_STRING, "Anschrift des behandelnden Arzte"));
                }
                foreach (string incapacityCertificateFrom in billing.incapacityCertificateFrom)
                {
                    bdtValueList.Add(new BdtValue("4573", incapacityCertificateFrom, k_BDT) //52 bg
                      .SetVal(8, 8, T_DATE, "AU ab"));
                }
                foreach (string incapacityCertificateLength in billing.incapacityCertificateLength)
                {
                    bdtValueList.Add(new BdtValue("4574", incapacityCertificateLength, k_BDT) //53 bg
                      .SetVal(3, 3, T_NUM, "Voraussichtliche Dauer der AU"));
                }
                bdtValueList.Add(new BdtValue("4580", billing.billingType, M_BDT) //54 bg
                  .SetVal(2, 2, T_NUM, "Rechnungsart"));
                bdtValueList.Add(new BdtValue("4581", billing.generalTreatmentBy, k_BDT) //55 bg
                  .SetVal(1, 1, T_NUM, "Allgemeine Heilbehandlung durch ..."));
                bdtValueList.Add(new BdtValue("4582", billing.incapacityCertificateOver3Days, K_BDT) //56 bg
                  .SetVal(1, 1, T_NUM, "AU über 3 Tage"));
                foreach (string endIncapacityCertificate in billing.endIncapacityCertificate)
                {
                    bdtValueList.Add(new BdtValue("4583", endIncapacityCertificate, K_BDT) //57 bg
                      .SetVal(8, 8, T_DATE, "AU bescheinigt bis ... / TTMMJJJJ"));
                }
                foreach (string inspectionDate in billing.inspectionDate)
                {
                    bdtValueList.Add(new BdtValue("4584", inspectionDate, K_BDT) //58 bg
                      .SetVal(8, 8, T_DATE, "Nachschau erforderlich"));
                }
                bdtValueList.Add(new BdtValue("4601", billing.billingNumber, M_BDT) // Rechnungsnummer
                  .SetVal(1, 70, T_STRING, "Rechnungsnummer"));
                bdtValueList.Add(new BdtValue("4602", billing.invoiceAddressee, K_BDT) // Anschrift des Rechnungsempfängers
                  .SetVal(1, 70, T_STRING, "Anschrift des Rechnungsadressaten / Name#Straße#PLZ#Ort"));
                bdtValueList.Add(new BdtValue("4604", billing.billingDate, K_BDT) // Rechnungsdatum
                  .SetVal(8, 8, T_DATE, "Rechnungsdatum / TTMMJJJJ"));
                bdtValueList.Add(new BdtValue("4605", billing.endSummary, K_BDT) // Rechnungsendbetrag
                  .SetVal(0, 70, T_STRING, "Endsunme"));
            }

            // Types 0190 and 0199 write their own invoice block. It reuses several field numbers
            // from the 0191 block above, but the two conditions never hold together, so each field
            // appears once per record.
            if (type.Equals("0190") || type.Equals("0199"))
            {
                bdtValueList.Add(new BdtValue("4580", billing.billingType, M_BDT) //54 bg
                 .SetVal(2, 2, T_NUM, "Rechnungsart"));
                bdtValueList.Add(new BdtValue("4601", billing.billingNumber, M_BDT) // Rechnungsnummer
                  .SetVal(1, 70, T_STRING, "Rechnungsnummer"));
                bdtValueList.Add(new BdtValue("4602", billing.invoiceAddressee, K_BDT) // Anschrift des Rechnungsempfängers
                  .SetVal(0, 70, T_STRING, "Anschrift des Rechnungsadressaten"));
                bdtValueList.Add(new BdtValue("4603", billing.transferDoctor, K_BDT) // Überweisender Arzt
                  .SetVal(0, 70, T_STRING, "Überweisender Arzt"));
                bdtValueList.Add(new BdtValue("4604", billing.billingDate, K_BDT) // Rechnungsdatum
                  .SetVal(8, 8, T_DATE, "Rechnungsdatum / TTMMJJJJ"));
                bdtValueList.Add(new BdtValue("4605", billing.endSummary, K_BDT) // Rechnungsendbetrag
                  .SetVal(0, 70, T_STRING, "Endsunme"));
                bdtValueList.Add(new BdtValue("4608", billing.abdingungDeclaration, K_BDT) // Abdingungserklärung
                .SetVal(1, 1, T_NUM, "Abdingungserklärung vorhanden"));
                bdtValueList.Add(new BdtValue("4611", billing.subAccount, K_BDT) // Unterkonto des Rechnungsempfängers
                .SetVal(0, 70, T_STRING, "Unterkonto Arzt"));
                bdtValueList.Add(new BdtValue("4613", billing.attachment, K_BDT) // Anlage erforderlich
                  .SetVal(1, 1, T_NUM, "Anlage erforderlich"));

                // Header and footer texts are written one line each, in list order.
                foreach (string header in billing.headerList)
                {
                    bdtValueList.Add(new BdtValue("4615", header, K_BDT) // Kopfzeile
                    .SetVal(0, 70, T_STRING, "Kopfzeile / Zusatzinformation am Anfang der Rechnung"));
                }

                foreach (string footer in billing.footerList)
                {
                    bdtValueList.Add(new BdtValue("4617", footer, K_BDT) // FuBzeile
                      .SetVal(0, 70, T_STRING, "FuBzeile K Zusatzinfonnation am Ende der Rechnung"));
                }



            }

            // Leistungen
            foreach (BdtData.MedicalServices medicalServices in abrechnung.medicalServiceList)
            {
                // LogData ignores TYP_FIELD, so this adds nothing to the log. Each service starts
                // with its 5000 date line, followed by the fields of each of its fees in list
                // order.
                LogData("5000", TYP_FIELD); // Leistungsdatum
                bdtValueList.Add(new BdtValue("5000", medicalServices.performanceDay, M_BDT) // Leistungsdatum
                  .SetVal(8, 8, T_DATE, "Leistungstag, TTMMJJJJ"));

                foreach (BdtData.MedicalServices.Fees fees in medicalServices.feesList)
                {
                    bdtValueList.Add(new BdtValue("5001", fees.feesNumber, K_BDT) // GNR
                      .SetVal(0, 7, T_STRING, "Gebührennummer (GNR)"));
                    bdtValueList.Add(new BdtValue("5002", fees.typeOfExamination, K_BDT) // Art der Untersuchung bzw. Beratung
                      .SetVal(0, 70, T_STRING, "Art der Untersuchung"));// //obsolete by KV-Regulation
                    foreach (string letterRec in fees.recipientOfLetter)
                    {
                        // obsolete by KV-Regulation
                        bdtValueList.Add(new BdtValue("5003", letterRec, K_BDT) // Empfänger des Briefes
                          .SetVal(0, 70, T_STRING, "Empfänger des Briefes / Name des Arztes"));
                    }
                    bdtValueList.Add(new BdtValue("5004", fees.kilometer, K_BDT) // Kilometer
                      .SetVal(1, 3, T_NUM, "Kilometer (GOA)"));
                    bdtValueList.Add(new BdtValue("5005", fees.multiplier, K_BDT) // Multiplikator
                      .SetVal(2, 2, T_NUM, "Multiplikator"));
                    bdtValueList.Add(new BdtValue("5006", fees.aboutTime, K_BDT) // Um(Dauer der Behandlung)
                      .SetVal(4, 4, T_NUM, "Um-Uhrzei"));
                    bdtValueList.Add(new BdtValue("5007", fees.orderDate, K_BDT) // Bestell(Bestellung- Überweisung)
                      .SetVal(8, 8, T_DATE, "Bestellzeit-Ausführungszeit"));
                    bdtValueList.Add(new BdtValue("5008", fees.dkm, K_BDT) // DKM
                      .SetVal(1, 3, T_NUM, "DKM"));
                    foreach (string justificationText in fees.freeJustificationText)
                    {
                        bdtValueList.Add(new BdtValue("5009", justificationText, K_BDT) // freier Begrundungstext
                          .SetVal(0, 70, T_STRING, "freier Begründungstext"));
                    }
                    bdtValueList.Add(new BdtValue("5011", fees.materialCostsName, K_BDT) // Sachkosten Bezeichnung
                      .SetVal(0, 70, T_STRING, "Sachkosten Bezeichnung"));
                    bdtValueList.Add(new BdtValue("5012", fees.materialCosts, K_BDT) // Sachkosten
                      .SetVal(0, 1000, T_NUM, "Sachkosten-/Haterialkosten (Dpf)"));
                    bdtValueList.Add(new BdtValue("5013", fees.percent, K_BDT) // Prozent
                      .SetVal(1, 3, T_NUM, "Prozent der Leistung"));


                    foreach (string organList in fees.organList)
                    {
                        bdtValueList.Add(new BdtValue("5015", organList, K_BDT) // Organ
                          .SetVal(0, 70, T_STRING, "Organ"));
                    }
                    bdtValueList.Add(new BdtValue("5017", fees.placeForHomeVisit, K_BDT) // Hausbesuch Wohnung, Schule
                      .SetVal(0, 70, T_STRING, "Besuchsort bei Hausbesuchen"));
                    // The visit zone is written for every type except 0190 and 0191.
                    if (!type.Equals("0190") && !type.Equals("0191"))
                    {
                        bdtValueList.Add(new BdtValue("5018", fees.zoneDuringVisits, K_BDT) // Besuchszone
                          .SetVal(2, 2, T_STRING, "Zone bei Besuchen"));
                    }
                    // only by private invoice
                    if (type.Equals("0190") || type.Equals("0199") || type.Equals("0191"))
                    {
                        // The fee detail fields 5060 to 5091 apply to 0190, 0191 and 0199. 5061 to
                        // 5064 are float-checked, so a comma decimal such as "12,50" is logged.
                        bdtValueList.Add(new BdtValue("5060", fees.infoFeesNumber, K_BDT) // Beschreibung des Leistungstext
                          .SetVal(0, 70, T_STRING, "Beschreibung der GNR"));
                        bdtValueList.Add(new BdtValue("5061", fees.fees, K_BDT) // Gebühr in Euro
                          .SetVal(0, 1000, T_FLOAT, "Gebühr"));
                        bdtValueList.Add(new BdtValue("5062", fees.factor, K_BDT) // Faktor
                          .SetVal(0, 1000, T_FLOAT, "Faktor"));
                        bdtValueList.Add(new BdtValue("5063", fees.amount, K_BDT) // Betrag
                          .SetVal(0, 1000, T_FLOAT, "Betrag"));
                        bdtValueList.Add(new BdtValue("5064", fees.totalPrivateBill, K_BDT) // Endsumme Privatrechnung
                          .SetVal(0, 1000, T_FLOAT, "Endsumme Privatrechnung"));
                        bdtValueList.Add(new BdtValue("5065", fees.pointValue, K_BDT) // Punktwert
                          .SetVal(0, 70, T_STRING, "Punktwert"));
                        bdtValueList.Add(new BdtValue("5090", fees.honoraryTitle, K_BDT) // Honoraraufstellung
                          .SetVal(0, 70, T_STRING, "Honorarbezeichnung"));
                        bdtValueList.Add(new BdtValue("5091", fees.reportName, K_BDT) // Gutachten-Bezeichnung
                          .SetVal(0, 70, T_STRING, "Gutachten-Bezeichnung"));
                    }

                    // general.establishmentNo and general.longLivingDoctorNumber are repeated
                    // after every fee, not written once per record.
                    bdtValueList.Add(new BdtValue("5098", general.establishmentNo, K_BDT) //hf genLANR Arztnummer des Behandlnden
                      .SetVal(7, 9, T_NUM, "KV - Arztnummmer / 7 - 9 Stellen"));
                    bdtValueList.Add(new BdtValue("5099", general.longLivingDoctorNumber, K_BDT) //59 genLANR lebenslange Arztnummer
                      .SetVal(0, 70, T_STRING, "Lebenslange Arztnummer (LANR)"));
                }
            }

            // Diagnosen
            foreach (BdtData.Invoice.Diagnosis diag in abrechnung.diagnose)
            {

                // Each diagnosis adds up to three K lines, 6000, 6001 and 6003, so each missing
                // part drops out on its own.
                bdtValueList.Add(new BdtValue("6000", diag.nameDiagnosis, K_BDT) // Abrechnungsdiagnose
                  .SetVal(0, 70, T_STRING, "Abrechnungsdiagnosen"));
                bdtValueList.Add(new BdtValue("6001", diag.icd, K_BDT) // ICD
                  .SetVal(0, 70, T_STRING, "ICD-Schlüssel"));

                bdtValueList.Add(new BdtValue("6003", diag.secured, K_BDT) // gesicherte Diagnose
                  .SetVal(0, 1, T_STRING, "gesicherte Diagnose"));
            }

            // The whole invoice, from 8000 to the last diagnosis, goes through one FillList call,
            // making it one record with one size in 8100.
            List<string> rowList = new List<string>();
            FillList(bdtValueList, rowList);

            return rowList;
        }

        /// <summary>
        /// Builds the 6100 master record for one patient from the person and medical record data.
        /// Repeated groups are written in list order, and free categories get consecutive field
        /// numbers from 3700. Returns the record's lines, sized by FillList.
        /// </summary>
        public List<string> CreatePersonData(BdtData.PersonPatient personal, BdtData.MedicalRecord record)
        {

            LogData("6100 - Patientenstamm", TYP_SET);
            LogData(personal.patientNumber + " : " + personal.lastName + ", " + personal.firstName, TYP_PERSON);

            List<BdtValue> bdtValueList = new List<BdtValue>();
            bdtValueList.Add(new BdtValue("8000", ("6100"), M_BDT));
            bdtValueList.Add(new BdtValue("8100", "xxxxx", M_BDT));
            bdtValueList.Add(new BdtValue("3000", personal.patientNumber, M_BDT) // Patientennummer
              .SetVal(1, 10, T_NUM, "Patientennummer/-kennung"));
            bdtValueList.Add(new BdtValue("3100", personal.nameAffix, K_BDT) // Namenszusatz/Vorsatzwort
              .SetVal(0, 15, T_STRING, "Namenszusatz / Vorsatzwort des Patienten"));
            bdtValueList.Add(new BdtValue("3101", personal.lastName, M_BDT) // Patienten-Nachname
              .SetVal(1, 28, T_STRING, "Name Patient"));
            bdtValueList.Add(new BdtValue("3102", personal.firstName, M_BDT) // Patienten-Vorname
              .SetVal(1, 28, T_STRING, "Vorname Patient"));
            bdtValueList.Add(new BdtValue("3103", personal.birthDay, M_BDT) // Geburtsdatum
              .SetVal(8, 8, T_DATE, "Geburtsdatum Patient"));
            bdtValueList.Add(new BdtValue("3104", personal.patientTitle, K_BDT) // Titel Patient
              .SetVal(0, 15, T_STRING, "Titel Patient"));

            // This makes the same choice as CreateAbrechnung, with the flags swapped. A number
            // starting with a digit is written as 3105 with flag M, and any other non-empty number
            // as 3119 with flag m. A null or empty number is left out either way.
            int IKNR;
            bool eGK = false;
            if (personal.insuranceNo == null || personal.insuranceNo.Length < 1)
            {
                bdtValueList.Add(new BdtValue("3105", personal.insuranceNo, m_BDT) // Versichertennummer
                 .SetVal(1, 70, T_STRING, "Versichertennummer Patient"));
            }
            else if (Int32.TryParse(personal.insuranceNo.Substring(0, 1), out IKNR))
            {
                bdtValueList.Add(new BdtValue("3105", personal.insuranceNo, M_BDT) // Versichertennummer
                 .SetVal(1, 70, T_STRING, "Versichertennummer Patient"));
            } else
            {
                eGK = true;
            }

            
            bdtValueList.Add(new BdtValue("3106", personal.zip + " " + personal.city, K_BDT) // Postleitzahl/Wohnort
              .SetVal(0, 30, T_STRING, "Wohnort Patient"));
            bdtValueList.Add(new BdtValue("3107", personal.street + " " + personal.streetNumber, K_BDT) // Strassenbezeichnung
              .SetVal(0, 28, T_STRING, "Straße Patient / StraBe & HausNummer"));
            bdtValueList.Add(new BdtValue("3108", personal.insuranceStatus, M_BDT) // Versichertenart
              .SetVal(0, 1, T_NUM, "Versichertenart"));
            bdtValueList.Add(new BdtValue("3110", personal.sex, K_BDT) // Geschlecht
              .SetVal(0, 1, T_NUM, "Geschlecht Patient"));
            if(eGK)
            {
                bdtValueList.Add(new BdtValue("3119", personal.insuranceNo, m_BDT) // Versichertennummer
                 .SetVal(1, 70, T_STRING, "Versicherten_ID (eGK)"));
            }

            // Patienten-Stammdaten Hauptversicherter
            bdtValueList.Add(new BdtValue("3201", personal.mainLastName, k_BDT) // Name Hauptversicherter
              .SetVal(0, 28, T_STRING, " Name Hauptversicherter"));
            bdtValueList.Add(new BdtValue("3202", personal.mainFirstName, k_BDT) // Vorname Hauptversicherter
              .SetVal(0, 28, T_STRING, "Vorname Hauptversicherter"));
            bdtValueList.Add(new BdtValue("3203", personal.mainBirthDay, k_BDT) // Geburt Hauptversicherter
              .SetVal(8, 8, T_DATE, "Geburtsdatum Hauptversicherter"));

            String wohnort = personal.mainZip + " " + personal.mainCity;

            
            // The same length test as in CreateAbrechnung keeps a lone space out of 3204; here the
            // field carries flag k.
            if (wohnort.Length > 3)
            {
                bdtValueList.Add(new BdtValue("3204", wohnort, k_BDT) //Hauptversicherter
                  .SetVal(0, 30, T_STRING, "Wohnort Hauptversicherter /  PLZ ORT"));
            }
            bdtValueList.Add(new BdtValue("3205", personal.mainStreet,K_BDT) // Strassenbezeichnung Hauptversicherter
              .SetVal(0, 28, T_STRING, "Straße Hauptversicherter / StraBe & HausNummer"));

            // 3210 is always added here with flag m, so it appears whenever mainSex holds text,
            // whatever the patient's invoice types.
            bdtValueList.Add(new BdtValue("3210", personal.mainSex, m_BDT) // Geschlecht Hauptversicherter
              .SetVal(0, 1, T_NUM, "Geschlecht Hauptversicherter"));

            bdtValueList.Add(new BdtValue("3601", record.xrayNumber, K_BDT) // Röntgennummer
              .SetVal(0, 70, T_STRING, "Röntgennummer"));
            bdtValueList.Add(new BdtValue("3602", record.archivesNumber, K_BDT) // Archivnummer
              .SetVal(0, 70, T_STRING, "Archivnummer"));
            bdtValueList.Add(new BdtValue("3603", record.bgNumber, K_BDT) // BG-Nummer
              .SetVal(0, 70, T_STRING, "BG-Numme"));

            bdtValueList.Add(new BdtValue("3610", record.patientSince, K_BDT) // Datum Patient seit
              .SetVal(8, 8, T_DATE, "Datum Patient seit ... / TTMMJJJJ"));
            bdtValueList.Add(new BdtValue("3612", record.dateLastInsuranceChange, K_BDT) // Datum Versichertenbeginn bei Kassenwechsel
              .SetVal(8, 8, T_DATE, "Datum Versichertenbeginn bei Kassenwechsel / TTMMJJJJ"));
            bdtValueList.Add(new BdtValue("3620", record.profession, K_BDT) // Beruf Patient
              .SetVal(0, 70, T_STRING, "Beruf Patient"));
            bdtValueList.Add(new BdtValue("3625", record.employer, K_BDT) // Arbeitgeber Patient
              .SetVal(0, 70, T_STRING, "Arbeitgeber Patient"));

            // CheckListCount lets a null or empty list be skipped instead of making foreach throw.
            if (CheckListCount(record.phoneNumberList))
            {
                foreach (string phone in record.phoneNumberList)
                {
                    bdtValueList.Add(new BdtValue("3626", phone, K_BDT) // Telefonnummer Patient
                      .SetVal(0, 70, T_STRING, "Telefonnummer Patient"));
                }
            }

            bdtValueList.Add(new BdtValue("3627", record.nationality, K_BDT) // Nationalität Patient
              .SetVal(0, 70, T_STRING, "Nationalität Patien"));
            bdtValueList.Add(new BdtValue("3628", record.motherTongue, K_BDT) // Muttersprache Patient
              .SetVal(0, 70, T_STRING, "Muttersprache Patient"));
            bdtValueList.Add(new BdtValue("3630", record.familyDoctorNumber, K_BDT) // Arztnummer Hausarzt
              .SetVal(7, 9, T_NUM, "Arztnummer Hausarzt"));
            bdtValueList.Add(new BdtValue("3631", record.distanceHomePractice, K_BDT) // Entfernung Wohnort - Praxis
              .SetVal(0, 70, T_STRING, " Entfernung Wohnung-Praxis"));

            if (CheckListCount(record.assignmentDoctorGroupPracticesList))
            {
                foreach (string assign in record.assignmentDoctorGroupPracticesList)
                {
                    bdtValueList.Add(new BdtValue("3635", assign, K_BDT) // Zuordnung bei Gemeinschaftspraxen
                      .SetVal(0, 70, T_STRING, "Interne Zuordnung Arzt bei Gemeinschaftspraxen"));
                }
            }


            bdtValueList.Add(new BdtValue("3637", record.recipeId, K_BDT) // Rezeptkennung
              .SetVal(0, 1, T_STRING, "Rezeptkennung"));

            // Each long-term diagnosis group writes its start date as 3649, then one 3650 line per
            // diagnosis. A group with an empty diagnosis list still writes its date if one is set.
            foreach (BdtData.MedicalRecord.LongDiagnoses longDis in record.longtermDiagnosesList)
            {
                bdtValueList.Add(new BdtValue("3649", longDis.since, K_BDT) // Dauer Diagnosen
            .SetVal(8, 8, T_DATE, "Dauerdiagnosen ab Datum / TTMMJJJJ"));
                if (CheckListCount(longDis.diagnosisList))
                {
                    foreach (string dia in longDis.diagnosisList)
                    {
                        bdtValueList.Add(new BdtValue("3650", dia, K_BDT) // Dauer Diagnosen
                          .SetVal(0, 70, T_STRING, " Dauerdiagnosen"));
                    }
                }
            }

            foreach (BdtData.MedicalRecord.LongDrugs longDru in record.longtermDrugsList)
            {
                bdtValueList.Add(new BdtValue("3651", longDru.since, K_BDT) // Dauermedikamente
                      .SetVal(8, 8, T_DATE, "Dauermedikamente ab Datum / TTMMJJJJ"));
                if (CheckListCount(longDru.drugList))
                {
                    foreach (string dru in longDru.drugList)
                    {
                        bdtValueList.Add(new BdtValue("3652", dru, K_BDT) // Dauer Medikamente
                          .SetVal(0, 70, T_STRING, "Dauermedikamente"));
                    }
                }
            }

            if (CheckListCount(record.riskFactorsList))
            {
                foreach (string risk in record.riskFactorsList)
                {
                    bdtValueList.Add(new BdtValue("3654", risk, K_BDT) // Risikofaktoren
                      .SetVal(0, 70, T_STRING, "Risikofaktoren"));
                }
            }
            if (CheckListCount(record.allergiesList))
            {
                foreach (string all in record.allergiesList)
                {
                    bdtValueList.Add(new BdtValue("3656", all, K_BDT) // Allergien
                      .SetVal(0, 70, T_STRING, "Allergien"));
                }
            }
            if (CheckListCount(record.accidentsList))
            {
                foreach (string acc in record.accidentsList)
                {
                    bdtValueList.Add(new BdtValue("3658", acc, K_BDT) // Unfälle
                      .SetVal(0, 70, T_STRING, "Unfälle"));
                }
            }
            if (CheckListCount(record.operationList))
            {
                foreach (string ope in record.operationList)
                {
                    bdtValueList.Add(new BdtValue("3660", ope, K_BDT) // Operationen
                      .SetVal(0, 70, T_STRING, "Operationen"));
                }
            }
            if (CheckListCount(record.anamneseList))
            {
                foreach (string ana in record.anamneseList)
                {
                    bdtValueList.Add(new BdtValue("3662", ana, K_BDT) // Anamnese
                      .SetVal(0, 70, T_STRING, "Anamnese"));
                }
            }

            // 3664, 3665 and 3668 must be digits only when set. Their maximum of 1000 limits the
            // number of characters, not the count itself.
            bdtValueList.Add(new BdtValue("3664", record.numberOfBirth, K_BDT) // Anzahl der Geburten
              .SetVal(0, 1000, T_NUM, "Anzah1 Geburten"));
            bdtValueList.Add(new BdtValue("3665", record.numberOfChildren, K_BDT) // Anzahl der Kinder
              .SetVal(0, 1000, T_NUM, "Anzah1 Kinder"));
            bdtValueList.Add(new BdtValue("3668", record.numberOfPregnancies, K_BDT) // Anzahl der Schwangerschaften
              .SetVal(0, 1000, T_NUM, "Anzahl der Schwangerschaften"));

            if (CheckListCount(record.longtermTherapyList))
            {
                foreach (string lonTherapy in record.longtermTherapyList)
                {
                    bdtValueList.Add(new BdtValue("3670", lonTherapy, K_BDT) // Dauertherapie
                      .SetVal(0, 70, T_STRING, "Dauertherapie"));
                }
            }
            if (CheckListCount(record.controlDateList))
            {
                foreach (string controlDate in record.controlDateList)
                {
                    bdtValueList.Add(new BdtValue("3672", controlDate, K_BDT) // Kontrolltermine
                      .SetVal(8, 8, T_DATE, "Kontrolltermine"));
                }
            }


            // Freie Kategorien für TypPatient
            
            int fKNr = 3699;
            // Free categories take pairs of field numbers from 3700: the first category's name
            // goes to 3700 and its texts to 3701, the second uses 3702 and 3703.
            foreach (BdtData.MedicalRecord.FreeCat freeCat in record.freeCatList)
            {
                fKNr = fKNr + 1;
                bdtValueList.Add(new BdtValue(fKNr + "", freeCat.name, K_BDT) // Inhalt der Kategorie
                  .SetVal(0, 70, T_STRING, "Name der freien Kategorie"));
                fKNr = fKNr + 1;
                if (CheckListCount(freeCat.textList))
                {
                    foreach (string text in freeCat.textList)
                    {
                        bdtValueList.Add(new BdtValue(fKNr + "", text, K_BDT) // Inhalt der Kategorie
                          .SetVal(0, 70, T_STRING, "Inhalt der freien Kategorie"));
                    }
                }

                // Stops after the tenth category, whose texts use 3719, the first number above
                // 3718. Field numbers therefore never pass 3719, and further categories are
                // dropped without a log entry.
                if (fKNr > 3718)
                {
                    break;
                }
            }

            // 4104 follows the free categories and has flag K here, so a missing number is simply
            // left out.
            bdtValueList.Add(new BdtValue("4104", personal.vkNumber, K_BDT) // VKNR obsolet
              .SetVal(5, 5, T_NUM, "VKNR"));

            // An IK shorter than 4 characters gives an empty K field, which is dropped. A longer
            // one loses its first two characters, so "AB1234567" becomes "1234567", the seven
            // digits the check expects.
            if (personal.ik == null || personal.ik.Length < 4)
            {
                bdtValueList.Add(new BdtValue("4111", "", K_BDT) // IKNR
                  .SetVal(7, 7, T_NUM, "Krankenkassennummer (IK) / 7 Stellen (3.-9. Stelle)"));

            } else
            {
                bdtValueList.Add(new BdtValue("4111", personal.ik.Substring(2), K_BDT) // IKNR
                  .SetVal(7, 7, T_NUM, "Krankenkassennummer (IK) / 7 Stellen (3.-9. Stelle)"));
            }

            bdtValueList.Add(new BdtValue("4112", personal.insuredStatus, K_BDT) // Versichertenstatus
              .SetVal(4, 4, T_NUM, "Versichertenstatus"));
            bdtValueList.Add(new BdtValue("4113", personal.eastWestStatus, K_BDT) // OstWest-Status
              .SetVal(0, 1, T_NUM, "Ost/West-Status"));

            // One FillList call covers the whole 6100 record.
            List<string> rowList = new List<string>();
            FillList(bdtValueList, rowList);
            return rowList;
        }

        /// <summary>
        /// True only for a non-null list with at least one entry.
        /// </summary>
        private Boolean CheckListCount(List<string> list)
        {
            return !(list == null || list.Count < 1);
        }

        /// <summary>
        /// Generiert den 6. Satz (Behandlungsdaten)
        /// </summary>
        public List<string> CreateTreatmentData(BdtData.PersonPatient person, List<BdtData.TreatmentData> treatmentDataList)
        {
            // Gathers every treatment day of one patient into a single 6200 record: the patient
            // number, height and weight once, then each day's fields in list order. Returns null,
            // not an empty list, when there is no treatment data; createBDT checks for that.
            List<BdtValue> bdtValueList = new List<BdtValue>();

            if (treatmentDataList == null)
            {
                return null;
            }

            if (treatmentDataList.Count < 1)
            {
                return null;
            }

            LogData("6200 - Behandlungsdaten", TYP_SET);
            LogData(person.patientNumber + " : " + person.lastName + ", " + person.firstName, TYP_PERSON);


            // Here 6200 is the record type. The same number comes back as the field for each
            // treatment date, and FillList handles that like any other field because it looks only
            // for 8100.
            bdtValueList.Add(new BdtValue("8000", "6200", M_BDT));
            bdtValueList.Add(new BdtValue("8100", "xxxxx", M_BDT));
            bdtValueList.Add(new BdtValue("3000", person.patientNumber, M_BDT) // Patientennummer
              .SetVal(1, 10, T_NUM, "Patientennummer/-kennung"));
            // Height and weight, when set, must be digits with an optional dot part; a comma
            // decimal is logged.
            bdtValueList.Add(new BdtValue("3622", person.height, K_BDT) //hf genPatGröße
              .SetVal(0, 100, T_FLOAT, "Größe Patient"));
            bdtValueList.Add(new BdtValue("3623", person.weight, K_BDT) //hf genPatGewicht
              .SetVal(0, 100, T_FLOAT, "Gewicht Patient"));

            foreach (BdtData.TreatmentData treatmentData in treatmentDataList)
            {
                // Each treatment opens with its 6200 date line. It is an M field, so a treatment
                // with no date still writes a bare line.
                bdtValueList.Add(new BdtValue("6200", treatmentData.dayOfSaveData, M_BDT) //4 genBehTag
                  .SetVal(8, 8, T_DATE, "Tag der Speicherung von Behandlungsdate / TTMMJJJJ"));
                
                foreach (string currentDiag in treatmentData.currentDiagnosisList)
                {
                    bdtValueList.Add(new BdtValue("6205", currentDiag, K_BDT) //s. Tab genBehRechnr
                      .SetVal(0, 70, T_STRING, "Aktuelle Diagnose"));
                }
                foreach (string mediOnRezep in treatmentData.mediOnRezepList)
                {
                    bdtValueList.Add(new BdtValue("6210", mediOnRezep, K_BDT) //genBehMedikInRez
                      .SetVal(0, 70, T_STRING, "Medikament verordnet auf Rezept"));
                }
                foreach (string notMediOnRezep in treatmentData.notMediOnRezepList)
                {
                    bdtValueList.Add(new BdtValue("6211", notMediOnRezep, K_BDT) // hf genBehMedikOhneRez
                      .SetVal(0, 70, T_STRING, "Außerhalb Rezept verordnetes Medikament"));
                }
                foreach (string docPat in treatmentData.doctorsPatternList)
                {
                    bdtValueList.Add(new BdtValue("6215", docPat, K_BDT) // Ärztemuster
                      .SetVal(0, 70, T_STRING, "Ärztemuster"));
                }
                foreach (string result in treatmentData.resultList)
                {
                    bdtValueList.Add(new BdtValue("6220", result, K_BDT) // hf genBehBefund
                      .SetVal(0, 70, T_STRING, "Befund"));
                }
                foreach (string foreignResult in treatmentData.foreignResultList)
                {
                    bdtValueList.Add(new BdtValue("6221", foreignResult, K_BDT) // genBehFremdbefund
                      .SetVal(0, 70, T_STRING, "Fremdbefund"));
                }
                foreach (string laborResult in treatmentData.laborResultList)
                {
                    bdtValueList.Add(new BdtValue("6222", laborResult, K_BDT) // hf genBehLaborbefund
                      .SetVal(0, 70, T_STRING, "Laborbefund"));
                }
                foreach (string xrayResul in treatmentData.xrayResultList)
                {
                    bdtValueList.Add(new BdtValue("6225", xrayResul, K_BDT) // hf genBehRöntgenbefund
                      .SetVal(0, 70, T_STRING, "Röntgenbefund"));
                }
                foreach (string bloodPress in treatmentData.bloodPessureList)
                {
                    bdtValueList.Add(new BdtValue("6230", bloodPress, K_BDT) // Blutdruck
                      .SetVal(0, 70, T_STRING, "Blutdruck"));
                }
                foreach (string behStymp in treatmentData.symptomsList)
                {
                    bdtValueList.Add(new BdtValue("6240", behStymp, K_BDT) // hf genBehStymp
                      .SetVal(0, 70, T_STRING, "Symptome"));
                }
                foreach (string therapy in treatmentData.therapyList)
                {
                    bdtValueList.Add(new BdtValue("6260", therapy, K_BDT) // hf genBehTherapie
                      .SetVal(0, 70, T_STRING, "Therapie"));
                }
                foreach (string phyTher in treatmentData.physicalTherapyList)
                {
                    bdtValueList.Add(new BdtValue("6265", phyTher, K_BDT) // hf genBehPhyTherapie
                      .SetVal(0, 70, T_STRING, "Physikalische Therapie"));
                }
                foreach (string transferCon in treatmentData.transferContentList)
                {
                    bdtValueList.Add(new BdtValue("6280", transferCon, K_BDT) // Überweisung Inhalt
                      .SetVal(0, 70, T_STRING, "Überweisung Inhalt"));
                }
                // When set, the value is checked as a number of exactly 16 digits.
                bdtValueList.Add(new BdtValue("6285", treatmentData.auTimeInterval, K_BDT) // hf genBehTerminAU
                  .SetVal(16, 16, T_NUM, "AU-Dauer"));
                foreach (string auBecause in treatmentData.auBecause)
                {
                    bdtValueList.Add(new BdtValue("6286", auBecause, K_BDT) // genBehZeitraumAU
                      .SetVal(0, 70, T_STRING, "AU-wegen"));
                }
                bdtValueList.Add(new BdtValue("6290", treatmentData.hospitalization, K_BDT) // genBehKHEinwKH
                  .SetVal(0, 70, T_STRING, "Krankenhauseinweisung, Krankenhaus"));
                foreach (string hospBecause in treatmentData.hospitalizationBecause)
                {
                    bdtValueList.Add(new BdtValue("6291", hospBecause, K_BDT) // genBehKHEinwWeil
                      .SetVal(0, 70, T_STRING, "Krankenhauseinweisung wegen"));
                }
                foreach (BdtData.TreatmentData.CertificateOne certOne in treatmentData.certificateOneList)
                {
                    bdtValueList.Add(new BdtValue("6300", certOne.certificateName, K_BDT) // Bescheinigung
                      .SetVal(0, 70, T_STRING, "Bescheinigung"));
                    foreach (string certInfo in certOne.certificateInfoList)
                    {
                        bdtValueList.Add(new BdtValue("6301", certInfo, K_BDT) // genBehWo
                          .SetVal(0, 70, T_STRING, "Inhalt der Bescheinigung"));
                    }
                }
                foreach (BdtData.TreatmentData.CertificateTwo certTwo in treatmentData.certificateTwoList)
                {
                    bdtValueList.Add(new BdtValue("6306", certTwo.certificateName, K_BDT) // Attest
                      .SetVal(0, 70, T_STRING, "Attest"));
                    foreach (string certInfo in certTwo.certificateInfoList)
                    {
                        bdtValueList.Add(new BdtValue("6307", certInfo, K_BDT) // genBehWo
                          .SetVal(0, 70, T_STRING, "Inhalt des Attestes"));
                    }
                }
                bdtValueList.Add(new BdtValue("6310", treatmentData.letterRecipientName, K_BDT) // hf genBehBrief
                  .SetVal(0, 70, T_STRING, "Name des Briefempfängers"));
                bdtValueList.Add(new BdtValue("6311", treatmentData.salutation, K_BDT) // hf genBehBriefAnredeWeiblich genBehBriefAnredeMänlich
                  .SetVal(0, 70, T_STRING, "Anrede"));
                bdtValueList.Add(new BdtValue("6312", treatmentData.street, K_BDT) // hf genBehBriefStr
                  .SetVal(0, 70, T_STRING, "Straße"));
                bdtValueList.Add(new BdtValue("6313", treatmentData.zip, K_BDT) // hf genBehBriefPLZ genBehBriefOrt
                  .SetVal(0, 70, T_STRING, "PLZ")); // beinhaltet PLZ und Ort
                bdtValueList.Add(new BdtValue("6314", treatmentData.city, K_BDT) // hf genBehBriefOrt
                  .SetVal(0, 70, T_STRING, "Wohnort"));
                foreach (string conSen in treatmentData.concludingSentence)
                {
                    bdtValueList.Add(new BdtValue("6315", conSen, K_BDT) // genBehBriefIn#FreierSchluBsatz
                      .SetVal(0, 70, T_STRING, "SchlußBsatz"));
                }
                bdtValueList.Add(new BdtValue("6316", treatmentData.phoneNumber, K_BDT) //genBehBriefTelNr
                  .SetVal(0, 70, T_STRING, "Telefonnummer"));
                bdtValueList.Add(new BdtValue("6317", treatmentData.faxNumber, K_BDT) // genBehBriefFaxNr
                  .SetVal(0, 70, T_STRING, "Faxnummer"));
                bdtValueList.Add(new BdtValue("6319", treatmentData.docNumber, K_BDT) //
                  .SetVal(0, 70, T_STRING, "Arztnummer / Arztident")); // achtung enthält GANR-Text
                foreach (string letCon in treatmentData.letterContent)
                {
                    bdtValueList.Add(new BdtValue("6320", letCon, K_BDT) // Briefinhalt
                      .SetVal(0, 70, T_STRING, "Briefinhalt"));
                }

                // Kommentare der Behandlungsdaten
                int kommentarNr = 6329;
                // Comment categories take pairs of field numbers from 6330: the name first, then
                // the texts on the next number. The counter restarts at 6329 for each treatment.
                foreach (BdtData.TreatmentData.Comment comment in treatmentData.categoryComment)
                {
                    kommentarNr = kommentarNr + 1;
                    bdtValueList.Add(new BdtValue(kommentarNr + "", comment.name, K_BDT) // Inhalt der Kategorie
                      .SetVal(0, 70, T_STRING, "Name der freien Kategorie"));
                    kommentarNr = kommentarNr + 1;
                    foreach (string text in comment.textList)
                    {
                        bdtValueList.Add(new BdtValue(kommentarNr + "", text, K_BDT) // Inhalt der Kategorie
                          .SetVal(0, 70, T_STRING, "Inhalt der freien Kategorie"));
                    }


                    // Stops after the 35th category of a treatment, whose texts use 6399, the
                    // first number above 6398. Numbers therefore never pass 6399, and later
                    // categories are dropped without a log entry.
                    if (kommentarNr > 6398)
                    {
                        break;
                    }
                }

                // Befunddaten
                foreach (BdtData.TreatmentData.ResultCategory resultCategory in treatmentData.resultCategoryList)
                {
                    // Each result category writes 8401 and its 8402 entries, then every
                    // measurement as a group of 84xx lines, and ends with its 8990 signature.
                    bdtValueList.Add(new BdtValue("8401", resultCategory.resultCategory, K_BDT) //
                      .SetVal(0, 1, T_STRING, "Befundart"));
                    foreach (string dcsField in resultCategory.deviceCharacteristicsFieldMap)
                    {
                        bdtValueList.Add(new BdtValue("8402", dcsField, K_BDT) //
                          .SetVal(2, 2, T_STRING, "Geräte- und Verfahrensspez.-Kennfeld"));
                    }

                    foreach (BdtData.TreatmentData.ResultCategory.Measurement measurement in resultCategory.measurementList)
                    {
                        bdtValueList.Add(new BdtValue("8410", measurement.testID, K_BDT) //
                          .SetVal(6, 6, T_STRING, "Test-Ident"));
                        bdtValueList.Add(new BdtValue("8411", measurement.testName, K_BDT) //
                          .SetVal(0, 70, T_STRING, "Testbezeichnung"));
                        bdtValueList.Add(new BdtValue("8418", measurement.testState, K_BDT) //
                          .SetVal(0, 1, T_STRING, "Teststatus"));
                        bdtValueList.Add(new BdtValue("8420", measurement.resultValue, K_BDT) //
                          .SetVal(0, 70, T_STRING, "Ergebnis-Wert"));
                        bdtValueList.Add(new BdtValue("8421", measurement.unit, K_BDT) //
                          .SetVal(0, 70, T_STRING, "Einheit"));
                        bdtValueList.Add(new BdtValue("8422", measurement.limitIndicator, K_BDT) //
                          .SetVal(0, 2, T_STRING, "Grenzwert Indikator / +, ++, -, --"));
                        bdtValueList.Add(new BdtValue("8429", measurement.sampleMaterialNumber, K_BDT) //
                          .SetVal(0, 70, T_STRING, "Probenmaterial-Nummer"));
                        bdtValueList.Add(new BdtValue("8430", measurement.sampleMaterialName, K_BDT) //
                          .SetVal(0, 70, T_STRING, "Probenmaterial-Bezeichnung"));
                        bdtValueList.Add(new BdtValue("8431", measurement.matrialSpecification, K_BDT) //
                          .SetVal(0, 70, T_STRING, "Material-Spezifikation"));
                        bdtValueList.Add(new BdtValue("8432", measurement.inspectionDate, K_BDT) //
                          .SetVal(8, 8, T_DATE, "Abnahme-Datum / TTMMJJJJ"));
                        bdtValueList.Add(new BdtValue("8433", measurement.inspectionTime, K_BDT) //
                          .SetVal(4, 4, T_NUM, "Abnahme-Zeit"));
                        bdtValueList.Add(new BdtValue("8440", measurement.germId, K_BDT) //
                         .SetVal(0, 70, T_STRING, "Keim-Ident"));
                        bdtValueList.Add(new BdtValue("8441", measurement.germName, K_BDT) //
                          .SetVal(0, 70, T_STRING, "Keim-Bezeichnung"));
                        bdtValueList.Add(new BdtValue("8442", measurement.germNumber, K_BDT) //
                          .SetVal(0, 1000, T_STRING, "Keim-Nummer"));
                        bdtValueList.Add(new BdtValue("8443", measurement.resistanceMethod, K_BDT) //
                          .SetVal(0, 1, T_NUM, "Resistenz-Methode"));
                        bdtValueList.Add(new BdtValue("8444", measurement.activeSubstanceId, K_BDT) //
                          .SetVal(0, 70, T_STRING, "Wirkstoff-Ident"));
                        bdtValueList.Add(new BdtValue("8445", measurement.activeSubstanceGenericName, K_BDT) //
                          .SetVal(0, 70, T_STRING, "Wirkstoff-Generic-Name"));
                        bdtValueList.Add(new BdtValue("8446", measurement.breakpointValue, K_BDT) //
                          .SetVal(0, 70, T_STRING, "MHK-/Breakpoint-Wert"));
                        bdtValueList.Add(new BdtValue("8447", measurement.resistanceInterpretation, K_BDT) //
                          .SetVal(1, 1, T_NUM, "Resistenz-Interpretation"));
                        bdtValueList.Add(new BdtValue("8460", measurement.normalValueText, K_BDT) //
                          .SetVal(0, 70, T_STRING, "NormalWert -Text"));

                        foreach (string note in measurement.noteList)
                        {
                            bdtValueList.Add(new BdtValue("8470", note, K_BDT) //
                              .SetVal(0, 70, T_STRING, "Armerkung"));
                        }
                        foreach (string resultText in measurement.resultTextList)
                        {
                            bdtValueList.Add(new BdtValue("8480", resultText, K_BDT) //
                              .SetVal(0, 70, T_STRING, "Ergebnis-Text"));
                        }
                        foreach (string end in measurement.endingList)
                        {
                            bdtValueList.Add(new BdtValue("8490", end, K_BDT) //
                              .SetVal(0, 70, T_STRING, "Abschlu6-Zeile"));
                        }

                    }
                    bdtValueList.Add(new BdtValue("8990", resultCategory.signature, K_BDT) //
                      .SetVal(0, 70, T_STRING, "Signatur / Freigabekennzeichen für Befundübermittlung"));
                }




            }

            // The patient's whole treatment history becomes one record, so its 8100 size covers
            // every treatment day.
            List<string> rowList = new List<string>();
            FillList(bdtValueList, rowList);
            return rowList;
        }

        /// <summary>
        /// Builds a line in the same layout as BdtValue.ToString, but with no flag or check
        /// handling. GetFieldSize reads value.Length, so a null value throws here, while GetCount
        /// would count it as empty.
        /// </summary>
        private string CreateField(string fieldNumber, string value)
        {
            return ((GetFieldSize(value) + "").PadLeft(3, '0') + fieldNumber + value + "\r\n");
        }

        /// <summary>
        /// Same formula as BdtValue.GetCount: 3 length digits, 4 field-number digits and 2
        /// line-break characters.
        /// </summary>
        private int GetFieldSize(string value)
        {
            return (value.Length + 9); // (Size of fieldNr + PadSize)
        }

        /// <summary>
        /// Turns one record's fields into lines in two passes. The first pass sums the size of
        /// every field that CheckNeedField keeps, including 8100 with its five-character
        /// placeholder. The second writes that sum into 8100 as five digits, then emits and checks
        /// each kept field. Placeholder and padded sum are both five characters long, so the size
        /// stays correct. Always returns true.
        /// </summary>
        private Boolean FillList(List<BdtValue> inputList, List<string> outputList)
        {
            int msgSize = 0;

            // Dropped fields add nothing, so an empty K field changes neither the lines nor the
            // size.
            foreach (BdtValue val in inputList)
            {
                if (val.CheckNeedField())
                {
                    msgSize = msgSize + val.GetCount();
                }
            }

            foreach (BdtValue val in inputList)
            {
                // Every 8100 field in the list gets the same total; each record built in this
                // class has exactly one.
                if (val.mFieldNumber.Equals("8100"))
                {
                    val.mValue = (msgSize + "").PadLeft(5, '0');
                }
                // CheckData runs after the line is added, so a value that fails its checks is
                // still written and is only logged.
                if (val.CheckNeedField())
                {
                    outputList.Add(val.ToString());
                    val.CheckData(this);
                }
            }
            return true;
        }

        /// <summary>
        /// Adds formatted entries to logList. TYP_SET gets a blank line before a "## SATZ … ##"
        /// heading, TYP_PERSON a "++ Nr. … ++" line, TYP_MSG a missing-content message, and
        /// TYP_COMMENT a "// " prefix.
        /// </summary>
        private void LogData(string logString, int type)
        {
            switch (type)
            {
                case TYP_SET:
                    logList.Add("");
                    logList.Add("## SATZ " + logString + " ##");
                    break;
                case TYP_PERSON:
                    logList.Add("++ Nr. " + logString + " ++");
                    break;
                case TYP_MSG:
                    logList.Add("** " + logString + " : Feldinhalt fehlt **");
                    break;
                case TYP_COMMENT:
                    logList.Add("// " + logString);
                    break;
                // TYP_FIELD calls, such as those for 3000, 4000 and 5000, add nothing; neither do
                // unknown types.
                case TYP_FIELD:
                    break;
                default:
                    break;

            }
           
        }
    }
}
