/*
 * Translates between GDT text records and XML request and reply documents, with GdtSurveyData as
 * the shared in-memory form. ParseGdtToSurvey reads an incoming GDT record into a GdtSurveyData.
 * CheckPatientSend, GetPatientScoresSend and UpdatePatientSend turn that object into XML requests
 * whose auth element carries an MD5 value built from Device, License, Hash and the send time.
 * GetPatientScoresResponse appends the surveys of a reply to the same object, and
 * UpdatePatientResponse reduces a reply to true or false. ParseSurveyToGdt writes the patient and
 * its surveys back out as GDT text. CheckSurveyData and CheckSurveyDataWithSurveyList return
 * German error text, which is empty when every length rule they check holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace GDT_Service
{
    /// <summary>
    /// Holds no state besides the three credential fields Device, License and Hash, so one instance
    /// can serve every call once those are set; the constructor does nothing.
    /// </summary>
    class GdtParser
    {

        private const string TAG = "GdtParser";

        private const string CONNECT_TAG = "connect";
        //#########################################################
        // numbers
        //#########################################################
        // Lokale Felder gemäß GDT
        private const string n8000 = "8000";
        /// <summary>
        /// n6301 and n6302 are the only values of field n8000 that ParseGdtToSurvey accepts; any
        /// other value makes it return null.
        /// </summary>
        private const string n6301 = "6301";
        private const string n6302 = "6302";
        /// <summary>
        /// n3000, n3101, n3102 and n3103 go both ways: ParseGdtToSurvey reads them into epid, last
        /// name, first name and birthday, and ParseSurveyToGdt writes the same values back under
        /// them.
        /// </summary>
        private const string n3000 = "3000";
        private const string n3101 = "3101";
        private const string n3102 = "3102";
        private const string n3103 = "3103";
        /// <summary>
        /// n6200 to n6228 are only written, by ParseSurveyToGdt: survey day, survey time, the first
        /// documentation line, and each further documentation line.
        /// </summary>
        private const string n6200 = "6200";
        private const string n6201 = "6201";
        private const string n6227 = "6227";
        private const string n6228 = "6228";
        private const string n3106 = "3106";
        private const string n3107 = "3107";
        private const string n4112 = "4112";
        private const string n3622 = "3622";
        private const string n3623 = "3623";
        private const string n3105 = "3105";
        private const string n4104 = "4104";  // IK-Nummer Krankenkasse
        private const string n2002 = "2002";
        private const string n6205 = "6205"; // Diagnose auf den sich die Behandlungsdaten beziehen. Hier möglich: 0 bis n einzelne Diagnosen, jeweils gemäß ICD-10-GM-Schlüssel (ohne Trennzeichen)
        private const string n3110 = "3110";
        private const string n3628 = "3628";
        private const string n3619 = "3619";

        /// <summary>
        /// Field identifier under which ParseSurveyToGdt writes the caller's returnCode.
        /// </summary>
        private const string n8402 = "8402";
        // for the answered GDT

        //#########################################################
        // constant strings of methods
        //#########################################################
        private const string METHOD_PING = "ping";
        /// <summary>
        /// Each request builder writes one of these as the text of the method element.
        /// </summary>
        private const string METHOD_PATIENT_DATA = "get-patient-scores";
        private const string METHOD_UPDATE_PATIENT = "update-patient";
        private const string METHOD_CHECK_PATIENT = "check-patient";

        //#########################################################
        // constant strings of xml-tags
        //#########################################################
        private const string TAG_PATIENT = "patient";
        private const string TAG_RANGE = "range";
        private const string TAG_SCORES = "scores";
        private const string TAG_SCORE = "score";
        private const string TAG_SURVEY = "survey";
        private const string TAG_HEALTH_INSURANCE = "health_insurance";
        private const string TAG_DIAGNOSES = "diagnoses";
        private const string TAG_DIAGNOSIS = "diagnosis";
        /// <summary>
        /// Replies are read from a response child of the document element, never from the root
        /// itself.
        /// </summary>
        private const string TAG_RESPONSE = "response";

        /// <summary>
        /// Every request document has a root element whose children are auth, method and payload,
        /// added in that order.
        /// </summary>
        private const string TAG_ROOT = "root";
        private const string TAG_AUTH = "auth";
        private const string TAG_METHODE = "method";
        private const string TAG_PAYLOAD = "payload";

        // patient
        private const string PAT_LAST_NAME = "last_name";
        private const string PAT_FIRST_NAME = "first_name";
        private const string PAT_BIRTHDAY = "dob";
        private const string PAT_EPID = "epid";

        // range
        private const string RANGE_START = "start";
        /// <summary>
        /// Children of the range element in GetPatientScoresSend; their defaults are dd.MM.yyyy
        /// strings.
        /// </summary>
        private const string RANGE_END = "end";

        // RESPONSE
        private const string RES_SURVEY = "survey";

        // SURVEY ATTRIBUTES
        private const string SURVEY_NAME = "name";
        /// <summary>
        /// Read from each survey element of a reply; SURVEY_DATE_TIME must be in yyyy-MM-dd
        /// HH:mm:ss form for the survey to get a day and a time.
        /// </summary>
        private const string SURVEY_DATE_TIME = "datetime";
        private const string SURVEY_PROJECT = "project";
        private const string SURVEY_INTERVIEW = "interview";

        // SCORE ATTRIBUTES
        private const string SCORE_NAME = "name";
        /// <summary>
        /// These are read with ParseXmlToString, so they are child elements of score, not
        /// attributes.
        /// </summary>
        private const string SCORE_VALUE = "value";
        private const string SCORE_TEXT = "text";

        // PATIENT ADDITIONAL
        private const string PAT_WEIGHT = "weight";
        private const string PAT_HEIGHT = "height";
        private const string PAT_STREET = "street";
        private const string PAT_ZIP = "zip";
        private const string PAT_CITY = "city";
        /// <summary>
        /// UpdatePatientSend sends GdtSurveyData.motherTongue under the tag held in
        /// PAT_MOTHER_TONGUE.
        /// </summary>
        private const string PAT_MOTHER_TONGUE = "nationality";
        private const string PAT_SEX = "sex";
        private const string PAT_EMAIL = "email";

        // HEALTH INSURANCE
        private const string HEALTH_NAME = "name";
        /// <summary>
        /// Children of the health_insurance element that UpdatePatientSend always includes.
        /// </summary>
        private const string HEALTH_STATUS = "status";
        private const string HEALTH_NUMBER = "number";
        private const string HEALTH_IK = "ik_number";

        // DIAGNOSIS
        private const string DIA_TYPE = "type";
        /// <summary>
        /// Each diagnosis element gets a type attribute plus icd and description children.
        /// </summary>
        private const string DIA_ICD = "icd";
        private const string DIA_DESC = "description";

        // AUTH
        private const string AUTH_TIME = "time";
        /// <summary>
        /// AUTH_TIME is set as an attribute of auth; the other three are child elements of auth.
        /// </summary>
        private const string AUTH_DEVICE = "device";
        private const string AUTH_LICENCE = "license";
        private const string AUTH_HASH = "hash";

        // RESPONSE
        private const string RESP_SUCCESS = "success";
        /// <summary>
        /// UpdatePatientResponse reads RESP_SUCCESS from the reply's response element.
        /// </summary>
        private const string RESP_MESSAGE = "message";

        //#########################################################
        // constructor
        //#########################################################
        public GdtParser()
        {

        }
        /// <summary>
        /// Device, License and Hash must be set before any of the three Send methods are called; a
        /// null Device or License makes CreateXMLNode throw, and those methods then return an empty
        /// string.
        /// </summary>
        internal string Device;
        internal string License;
        internal string Hash;


        /// <summary>
        /// Each line is read as a three-character length prefix, a four-character field identifier
        /// at string positions 3 to 6, and the value from position 7 on; the prefix itself is never
        /// checked. For example, "0123000123" gives field "3000" and value "123", which becomes
        /// epid. Unknown fields are skipped, and so are lines of six characters or fewer, including
        /// the empty piece after a final line break. A repeated field overwrites the earlier value,
        /// except n6205, which accumulates.
        /// </summary>
        public GdtSurveyData ParseGdtToSurvey(string gdt)
        {
            // Collapse doubled carriage returns so that lines ending in "\r\r\n" still split on
            // "\r\n" and their values carry no stray "\r".
            gdt = gdt.Replace("\r\r", "\r");
            string[] split = gdt.Split(new string[] { "\r\n" }, StringSplitOptions.None);

            GdtSurveyData surveyData = new GdtSurveyData();
            foreach (string line in split)
            {
                string number = "";
                string value = "";
                // A line of exactly seven characters yields a field identifier with an empty
                // value.
                if (line.Length > 6)
                {
                    number = line.Substring(3, 4);
                }
                if (line.Length > 7)
                {
                    value = line.Substring(7);
                }
                // The value is compared without trimming, so it must match exactly. Any other
                // value abandons the whole parse with null, and the fields already read are
                // discarded.
                if (number.Equals(n8000))
                {
                    if (!(value.Equals(n6301) || value.Equals(n6302)))
                    {
                        return null;
                    }

                }
                else if (number.Equals(n3000))
                {
                    surveyData.epid = value.Trim();
                }
                else if (number.Equals(n3101))
                {
                    surveyData.patientName = value.Trim();
                }
                else if (number.Equals(n3102))
                {
                    surveyData.patientFirstname = value.Trim();
                }
                else if (number.Equals(n3103))
                {
                    // CheckeSurveyDate returns its input unchanged, so the birthday is kept in
                    // whatever layout the record used.
                    surveyData.birthday = CheckeSurveyDate(value.Trim());
                }
                else if (number.Equals(n3106))
                {
                    surveyData.residence = value.Trim();
                }
                else if (number.Equals(n3107))
                {
                    surveyData.street = value.Trim();
                }
                else if (number.Equals(n4112))
                {
                    surveyData.insuranceStatus = value.Trim();
                }
                else if (number.Equals(n3622))
                {
                    surveyData.weight = value.Trim();
                }
                else if (number.Equals(n3623))
                {
                    surveyData.height = value.Trim();
                }
                else if (number.Equals(n3105))
                {
                    surveyData.insuranceNumber = value.Trim();
                }
                else if (number.Equals(n4104))
                {
                    surveyData.insuranceIk = value.Trim();
                }
                else if (number.Equals(n2002))
                {
                    surveyData.insuranceName = value.Trim();
                }
                else if (number.Equals(n3110))
                {
                    surveyData.sex = value.Trim();
                }
                else if (number.Equals(n3628))
                {
                    surveyData.motherTongue = value.Trim();
                }
                else if (number.Equals(n3619))
                {
                    surveyData.email = value.Trim();
                }
                else if (number.Equals(n6205))
                {
                    value = value.Trim();
                    // Values of one character are ignored. Longer values are split on commas,
                    // empty pieces such as those from ",," are dropped, and the rest are added
                    // untrimmed, so "X1,Y2" gives two diagnoses.
                    if (value.Length > 1)
                    {
                        foreach (string d in value.Split(','))
                        {
                            if (d.Length > 0)
                            {
                                surveyData.AddDia(d);
                            }
                        }
                    }
                }
            }
            // The object is returned even when the record had no n8000 line at all.
            return surveyData;

        }

        /// <summary>
        /// Writes one GDT line: the total line length as three digits, the field identifier, the
        /// value, and CRLF. The 9 covers the three length digits, a four-character field and the
        /// two line-break characters, so field "3000" with value "123" gives "0123000123" plus CRLF
        /// and returns 12. Values up to 990 characters keep the prefix at three digits. The
        /// returned length lets callers total the record size.
        /// </summary>
        private int AppendGDTLine(StringBuilder builder, string field, string value)
        {
            int length = 9 + value.Length;
            builder.Append(length.ToString().PadLeft(3, '0') + field + value);
            builder.Append("\r\n");
            return length;

        }

        /// <summary>
        /// Builds the record body line by line while summing each line's length, then prepends two
        /// header lines; a null surveyData gives an empty string. The patient strings are trimmed
        /// and must not be null, and returnCode is written as given.
        /// </summary>
        public string ParseSurveyToGdt(GdtSurveyData surveyData, string returnCode)
        {
            if (surveyData == null)
            {
                return "";
            }
            StringBuilder builderSurveyData = new StringBuilder();
            int length = 0;


            // These two fixed lines open every body, with their values passed through as they
            // stand.
            length += AppendGDTLine(builderSurveyData, "9206", "3");
            length += AppendGDTLine(builderSurveyData, "9218", "02.10");

            length += AppendGDTLine(builderSurveyData, n8402, returnCode);

            length += AppendGDTLine(builderSurveyData, n3000, surveyData.epid.Trim());
            length += AppendGDTLine(builderSurveyData, n3101, surveyData.patientName.Trim());
            length += AppendGDTLine(builderSurveyData, n3102, surveyData.patientFirstname.Trim());
            length += AppendGDTLine(builderSurveyData, n3103, surveyData.birthday.Trim());

            // Each survey contributes its day, its time and then its documentation lines, all in
            // list order, so the output follows the order in which GetPatientScoresResponse added
            // them.
            foreach (GdtSurvey survey in surveyData.GetSurveyList())
            {
                length += AppendGDTLine(builderSurveyData, n6200, survey.surveyDay.Trim());
                length += AppendGDTLine(builderSurveyData, n6201, survey.surveyTime.Trim());

                var dokum = survey.GetDocumentions();
                bool isFirst = true;
                int i = 0;
                foreach (string d in dokum)
                {
                    // Index 0 goes out under n6227 and every later line under n6228; i counts all
                    // lines, including the first.
                    if (isFirst)
                    {
                        length += AppendGDTLine(builderSurveyData, n6227, d);
                        isFirst = false;
                    }
                    else
                    {
                        var add = "";
                        // Index 1 is the "Projekt: ..." line added second in
                        // GetPatientScoresResponse. It gets the survey day appended as "
                        // (dd.MM.yyyy)". If the day is not in ddMMyyyy form, nothing is appended.
                        if (i == 1)
                        {
                            try
                            {
                                DateTime dateTime = DateTime.ParseExact(survey.surveyDay.Trim(), "ddMMyyyy", null);
                                add = " (" + dateTime.ToString("dd.MM.yyyy") + ")";
                            }
                            catch
                            {
                                add = "";
                            }
                        }
                        // The date suffix can take a line past 60 characters, and the length
                        // prefix includes it.
                        length += AppendGDTLine(builderSurveyData, n6228, d + add);
                    }
                    i++;
                    

                }
            }
            // Adds the size of the two header lines built below. The first is eleven characters
            // plus CRLF (13), and the second is three, three, one and five characters plus CRLF
            // (14), so the total covers the whole output; a body of 300 characters gives 327,
            // written as "00327".
            length += 27;
            string endOfGDT = "01380" + "006" + "310" + "\r\n";
            string startOfGDT = "014" + "810" + "0" + length.ToString().PadLeft(5, '0') + "\r\n";
            // The returned text is endOfGDT, then startOfGDT, then the body.
            return endOfGDT + startOfGDT + builderSurveyData.ToString();
        }

        /// <summary>
        /// Reads each survey element under response/scores and appends one GdtSurvey per element to
        /// surveyData, leaving the patient fields untouched. If response or scores is missing, the
        /// chained SelectSingleNode yields null, and the resulting exception is not caught here.
        /// </summary>
        public void GetPatientScoresResponse(GdtSurveyData surveyData, XmlDocument doc)
        {

            XmlNodeList nodeSurveys = doc.DocumentElement.SelectSingleNode(TAG_RESPONSE).SelectSingleNode(TAG_SCORES).SelectNodes(TAG_SURVEY);
            foreach (XmlNode node in nodeSurveys)
            {
                GdtSurvey survey = new GdtSurvey();

                // Missing attributes read as empty strings, so a survey without a project still
                // gets a "Projekt: " line.
                var time = ReadAttribute(node, SURVEY_DATE_TIME);
                try
                {

                    DateTime dateTime = DateTime.ParseExact(time, "yyyy-MM-dd HH:mm:ss", null);

                    // The timestamp is split into the ddMMyyyy day and HHmmss time that
                    // ParseSurveyToGdt and CheckSurveyDataWithSurveyList expect. If it does not
                    // parse, both stay empty and the survey is still added.
                    survey.surveyDay = dateTime.ToString("ddMMyyyy");
                    survey.surveyTime = dateTime.ToString("HHmmss");
                }
                catch
                {


                }

                var name = ReadAttribute(node, SURVEY_NAME);
                var project = ReadAttribute(node, SURVEY_PROJECT);
                var interview = ReadAttribute(node, SURVEY_INTERVIEW);

                survey.AddDocu(name);
                survey.AddDocu("Projekt: " + project);


                XmlNodeList scores = node.SelectNodes(TAG_SCORE);
                foreach (XmlNode n in scores)
                {
                    try
                    {
                        // Each score adds a "name : value" line, with any missing child read as an
                        // empty string.
                        string doku = ParseXmlToString(n, SCORE_NAME) + " : " + ParseXmlToString(n, SCORE_VALUE);
                        survey.AddDocu(doku);
                        string docuText = ParseXmlToString(n, SCORE_TEXT);
                        // The text is cut into pieces of at most 60 characters, the limit that
                        // CheckSurveyDataWithSurveyList checks. A 130-character text becomes lines
                        // of 60, 60 and 10, and empty text adds nothing.
                        while (!(string.IsNullOrEmpty(docuText)))
                        {
                            if (docuText.Length > 60)
                            {
                                survey.AddDocu(docuText.Substring(0, 60));
                                docuText = docuText.Substring(60);

                            }
                            else
                            {
                                survey.AddDocu(docuText);
                                docuText = string.Empty;
                            }
                        }
                    }
                    catch
                    {

                    }
                }
                surveyData.AddSurvey(survey);
            }

        }
        /// <summary>
        /// Returns true only when the reply's response element has a success child whose text is
        /// exactly "true". Malformed XML, a missing element or any other text gives false.
        /// </summary>
        public bool UpdatePatientResponse(string xml)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);
                try
                {
                    string method = doc.DocumentElement.SelectSingleNode(TAG_METHODE).InnerText;
                    if (method.Equals(METHOD_UPDATE_PATIENT))
                    {

                    }
                }
                catch
                {


                }
                // A missing response element gives null here, which ParseXmlToString turns into an
                // empty string and so into false.
                XmlNode nodePatient = doc.DocumentElement.SelectSingleNode(TAG_RESPONSE);
                string success = ParseXmlToString(nodePatient,RESP_SUCCESS);

                if (success.Length<1)
                {
                    return false;
                }
                if (success.Equals("true"))
                {
                    return true;
                }
                return false;

            }
            catch
            {
                return false;
            }
         
        }
        /// <summary>
        /// Builds a check-patient request made of auth, method, and a payload holding first name,
        /// last name, birthday and epid. Any exception while building returns an empty string
        /// instead.
        /// </summary>
        public string CheckPatientSend(GdtSurveyData surveyData)
        {
            if (surveyData == null)
            {
                return "";
            }
            try
            {

                XmlDocument doc = new XmlDocument();
                //(1) the xml declaration is recommended, but not mandatory
                XmlDeclaration xmldecl;
                xmldecl = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
                XmlElement root = doc.DocumentElement;
                // The new document has no element yet, so DocumentElement is null and InsertBefore
                // places the declaration as the first child; the root element is appended after
                // it.
                doc.InsertBefore(xmldecl, root);

                //(2) string.Empty makes cleaner code
                XmlElement rootElement = doc.CreateElement(string.Empty, TAG_ROOT, string.Empty);
                doc.AppendChild(rootElement);

                XmlElement authElement = doc.CreateElement(string.Empty, TAG_AUTH, string.Empty);
                DateTime theDateTime = DateTime.Now;
                string time = theDateTime.ToString("yyyy-MM-dd HH:mm:ss");
                // The local time string goes both into the attribute and into encryptPassword, so
                // the hash always matches the time sent.
                authElement.SetAttribute(AUTH_TIME, time);
                authElement.AppendChild(CreateXMLNode(doc, AUTH_DEVICE, Device));
                authElement.AppendChild(CreateXMLNode(doc, AUTH_LICENCE, License));
                authElement.AppendChild(CreateXMLNode(doc, AUTH_HASH, encryptPassword(Device, License, Hash, time)));

                rootElement.AppendChild(authElement);

                rootElement.AppendChild(CreateXMLNode(doc, TAG_METHODE, METHOD_CHECK_PATIENT));

                XmlElement payloadElement = doc.CreateElement(string.Empty, TAG_PAYLOAD, string.Empty);
                XmlElement patientElement = doc.CreateElement(string.Empty, TAG_PATIENT, string.Empty);

                patientElement.AppendChild(CreateXMLNode(doc, PAT_FIRST_NAME, surveyData.patientFirstname));
                patientElement.AppendChild(CreateXMLNode(doc, PAT_LAST_NAME, surveyData.patientName));
                var birthday = "";
                try
                {

                    // The birthday is tried as yyyyMMdd first, then as ddMMyyyy, and sent as
                    // dd.MM.yyyy. A string valid in both layouts takes the year-first reading, and
                    // one valid in neither is sent empty.
                    DateTime dateTime = DateTime.ParseExact(surveyData.birthday, "yyyyMMdd", null);
                    birthday = dateTime.ToString("dd.MM.yyyy");
                }
                catch
                {

                    try
                    {
                        DateTime dateTime = DateTime.ParseExact(surveyData.birthday, "ddMMyyyy", null);
                        birthday = dateTime.ToString("dd.MM.yyyy");
                    }
                    catch
                    {

                    }
                }
                patientElement.AppendChild(CreateXMLNode(doc, PAT_BIRTHDAY, birthday));
                patientElement.AppendChild(CreateXMLNode(doc, PAT_EPID, surveyData.epid));

                payloadElement.AppendChild(patientElement);

                rootElement.AppendChild(payloadElement);
                return doc.OuterXml;
            }
            catch
            {
                return "";
            }


        }
        /// <summary>
        /// Builds a get-patient-scores request with the same auth and patient block as
        /// CheckPatientSend, plus a range element holding start and end; any exception returns an
        /// empty string.
        /// </summary>
        public string GetPatientScoresSend(GdtSurveyData surveyData)
        {
            if (surveyData == null)
            {
                return "";
            }
            try
            {
                XmlDocument doc = new XmlDocument();
                //(1) the xml declaration is recommended, but not mandatory
                XmlDeclaration xmldecl;
                xmldecl = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
                XmlElement root = doc.DocumentElement;
                doc.InsertBefore(xmldecl, root);

                //(2) string.Empty makes cleaner code
                XmlElement rootElement = doc.CreateElement(string.Empty, TAG_ROOT, string.Empty);
                doc.AppendChild(rootElement);

                XmlElement authElement = doc.CreateElement(string.Empty, TAG_AUTH, string.Empty);
                DateTime theDateTime = DateTime.Now;
                string time = theDateTime.ToString("yyyy-MM-dd HH:mm:ss");
                authElement.SetAttribute(AUTH_TIME, time);
                authElement.AppendChild(CreateXMLNode(doc, AUTH_DEVICE, Device));
                authElement.AppendChild(CreateXMLNode(doc, AUTH_LICENCE, License));
                authElement.AppendChild(CreateXMLNode(doc, AUTH_HASH, encryptPassword(Device, License, Hash, time)));

                rootElement.AppendChild(authElement);

                rootElement.AppendChild(CreateXMLNode(doc, TAG_METHODE, METHOD_PATIENT_DATA));

                XmlElement payloadElement = doc.CreateElement(string.Empty, TAG_PAYLOAD, string.Empty);
                XmlElement patientElement = doc.CreateElement(string.Empty, TAG_PATIENT, string.Empty);

                patientElement.AppendChild(CreateXMLNode(doc, PAT_FIRST_NAME, surveyData.patientFirstname));
                patientElement.AppendChild(CreateXMLNode(doc, PAT_LAST_NAME, surveyData.patientName));
                var birthday = "";
                try
                {

                    // Same two-layout birthday conversion as in CheckPatientSend.
                    DateTime dateTime = DateTime.ParseExact(surveyData.birthday, "yyyyMMdd", null);
                    birthday = dateTime.ToString("dd.MM.yyyy");
                }
                catch
                {

                    try
                    {
                        DateTime dateTime = DateTime.ParseExact(surveyData.birthday, "ddMMyyyy", null);
                        birthday = dateTime.ToString("dd.MM.yyyy");
                    }
                    catch
                    {

                    }
                }
                patientElement.AppendChild(CreateXMLNode(doc, PAT_BIRTHDAY, birthday));
                patientElement.AppendChild(CreateXMLNode(doc, PAT_EPID, surveyData.epid));

                payloadElement.AppendChild(patientElement);

                XmlElement rangeElement = doc.CreateElement(string.Empty, TAG_RANGE, string.Empty);
                string start = "01.01.1990";
                // since and endTime replace the defaults only when longer than two characters, and
                // they are sent as given, without date conversion; the default end is today in
                // dd.MM.yyyy form.
                if (surveyData.since != null && surveyData.since.Length > 2)
                {
                    start = surveyData.since;
                }
                DateTime today = DateTime.Now;
                string end = today.ToString("dd.MM.yyyy");
                if (surveyData.endTime != null && surveyData.endTime.Length > 2)
                {
                    end = surveyData.endTime;
                }
                rangeElement.AppendChild(CreateXMLNode(doc, RANGE_START, start));
                rangeElement.AppendChild(CreateXMLNode(doc, RANGE_END, end));
                payloadElement.AppendChild(rangeElement);
                rootElement.AppendChild(payloadElement);
                return doc.OuterXml;
            }
            catch
            {
                return "";
            }


        }

        /// <summary>
        /// Builds an update-patient request carrying the full patient record: the CheckPatientSend
        /// fields plus height, weight, sex, motherTongue, contact and address data, health
        /// insurance and any diagnoses. An exception while building returns an empty string.
        /// </summary>
        public string UpdatePatientSend(GdtSurveyData surveyData)
        {
            if (surveyData == null)
            {
                return "";
            }
            try
            {
                XmlDocument doc = new XmlDocument();
                //(1) the xml declaration is recommended, but not mandatory
                XmlDeclaration xmldecl;
                xmldecl = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
                XmlElement root = doc.DocumentElement;
                doc.InsertBefore(xmldecl, root);

                //(2) string.Empty makes cleaner code
                XmlElement rootElement = doc.CreateElement(string.Empty, TAG_ROOT, string.Empty);
                doc.AppendChild(rootElement);

                XmlElement authElement = doc.CreateElement(string.Empty, TAG_AUTH, string.Empty);
                DateTime theDateTime = DateTime.Now;
                string time = theDateTime.ToString("yyyy-MM-dd HH:mm:ss");
                authElement.SetAttribute(AUTH_TIME, time);
                authElement.AppendChild(CreateXMLNode(doc, AUTH_DEVICE, Device));
                authElement.AppendChild(CreateXMLNode(doc, AUTH_LICENCE, License));
                authElement.AppendChild(CreateXMLNode(doc, AUTH_HASH, encryptPassword(Device, License, Hash, time)));

                rootElement.AppendChild(authElement);

                rootElement.AppendChild(CreateXMLNode(doc, TAG_METHODE, METHOD_UPDATE_PATIENT));

                XmlElement payloadElement = doc.CreateElement(string.Empty, TAG_PAYLOAD, string.Empty);
                XmlElement patientElement = doc.CreateElement(string.Empty, TAG_PATIENT, string.Empty);

                patientElement.AppendChild(CreateXMLNode(doc, PAT_FIRST_NAME, surveyData.patientFirstname));
                patientElement.AppendChild(CreateXMLNode(doc, PAT_LAST_NAME, surveyData.patientName));
                var birthday = "";
                try
                {

                    // Same two-layout birthday conversion as in CheckPatientSend.
                    DateTime dateTime = DateTime.ParseExact(surveyData.birthday, "yyyyMMdd", null);
                    birthday = dateTime.ToString("dd.MM.yyyy");
                }
                catch
                {

                    try
                    {
                        DateTime dateTime = DateTime.ParseExact(surveyData.birthday, "ddMMyyyy", null);
                        birthday = dateTime.ToString("dd.MM.yyyy");
                    }
                    catch
                    {

                    }
                }
                patientElement.AppendChild(CreateXMLNode(doc, PAT_BIRTHDAY, birthday));
                patientElement.AppendChild(CreateXMLNode(doc, PAT_EPID, surveyData.epid));
                patientElement.AppendChild(CreateXMLNode(doc, PAT_HEIGHT, surveyData.height));
                patientElement.AppendChild(CreateXMLNode(doc, PAT_WEIGHT, surveyData.weight));
                patientElement.AppendChild(CreateXMLNode(doc, PAT_SEX, surveyData.sex));
                patientElement.AppendChild(CreateXMLNode(doc, PAT_MOTHER_TONGUE, surveyData.motherTongue));
                // email is the only patient child left out when empty; every other field is sent
                // as an empty element when unset.
                if (!string.IsNullOrEmpty(surveyData.email))
                {
                    patientElement.AppendChild(CreateXMLNode(doc, PAT_EMAIL, surveyData.email));
                }
                patientElement.AppendChild(CreateXMLNode(doc, PAT_STREET, surveyData.street));
                var zip = "";
                var city = "";
                try
                {
                    string residence = surveyData.residence;
                    // The first six characters of residence become zip and the rest become city,
                    // both trimmed afterwards. A residence shorter than six characters throws here
                    // and leaves both empty, while one of exactly six characters gives an empty
                    // city.
                    zip = residence.Substring(0, 6);
                    city = residence.Substring(6);
                }
                catch
                {

                }

                patientElement.AppendChild(CreateXMLNode(doc, PAT_ZIP, zip.Trim()));
                patientElement.AppendChild(CreateXMLNode(doc, PAT_CITY, city.Trim()));

                XmlElement healthElement = doc.CreateElement(string.Empty, TAG_HEALTH_INSURANCE, string.Empty);
                // Always sent, filled from the n2002, n4112, n3105 and n4104 values that
                // ParseGdtToSurvey read.
                healthElement.AppendChild(CreateXMLNode(doc, HEALTH_NAME, surveyData.insuranceName));
                healthElement.AppendChild(CreateXMLNode(doc, HEALTH_STATUS, surveyData.insuranceStatus));
                healthElement.AppendChild(CreateXMLNode(doc, HEALTH_NUMBER, surveyData.insuranceNumber));
                healthElement.AppendChild(CreateXMLNode(doc, HEALTH_IK, surveyData.insuranceIk));
                patientElement.AppendChild(healthElement);

                // The diagnoses element is omitted when the list is empty; otherwise each code
                // gets type "HD" and an empty description.
                if (surveyData.GetDiaList().Count > 0)
                {
                    XmlElement diasElement = doc.CreateElement(string.Empty, TAG_DIAGNOSES, string.Empty);
                    foreach (string dia in surveyData.GetDiaList())
                    {

                        XmlElement diaElement = doc.CreateElement(string.Empty, TAG_DIAGNOSIS, string.Empty);
                        diaElement.SetAttribute(DIA_TYPE, "HD");
                        diaElement.AppendChild(CreateXMLNode(doc, DIA_ICD, dia));
                        diaElement.AppendChild(CreateXMLNode(doc, DIA_DESC, ""));
                        diasElement.AppendChild(diaElement);
                    }
                    patientElement.AppendChild(diasElement);
                }

                payloadElement.AppendChild(patientElement);

                rootElement.AppendChild(payloadElement);
                return doc.OuterXml;
            }
            catch
            {
                return "";
            }
        }


        /// <summary>
        /// Extends CheckSurveyData with per-survey checks: the day must be 8 characters, the time
        /// 6, and every documentation line between 1 and 60 characters. An empty result means every
        /// check passed; surveyData and its strings must not be null.
        /// </summary>
        public string CheckSurveyDataWithSurveyList(GdtSurveyData surveyData)
        {
            string msg = CheckSurveyData(surveyData);
            string NEW_LINE = Environment.NewLine;



            foreach (GdtSurvey survey in surveyData.GetSurveyList())
            {
                // Day and time are empty when GetPatientScoresResponse could not parse the reply's
                // datetime, which triggers the "missing" messages here.
                string value = survey.surveyDay;
                msg += value.Length < 1 ? "Der Tag der Erhebung von Behandlungsdaten fehlt." + NEW_LINE : "";
                msg += value.Length > 0 && value.Length != 8 ? "Der Tag der Erhebung von Behandlungsdaten muss 8 Zeichenlang sein (" + value + ")." + NEW_LINE : "";

                value = survey.surveyTime;
                msg += value.Length < 1 ? "Die Uhrzeit der Erhebung von Behandlungsdaten fehlt." + NEW_LINE : "";
                msg += value.Length > 0 && value.Length != 6 ? "Die Uhrzeit der Erhebung von Behandlungsdaten muss 6 Zeichenlang sein (" + value + ")." + NEW_LINE : "";

                List<string> documentions = survey.GetDocumentions();
                foreach (string docu in documentions)
                {
                    msg += docu.Length < 1 ? "Die Kommentartzeile fehlt." : "";
                    msg += docu.Length > 60 ? "Die Kommentartzeile ist zu lang  (60 < " + docu.Length + " : \"" + docu + "\")." : "";
                }
            }
            return msg;

        }


        /// <summary>
        /// Collects one German message per failed rule: epid of 1 to 10 characters, last and first
        /// name of 1 to 28, and a birthday of exactly 8. Each message ends with
        /// Environment.NewLine, and an empty string means all rules passed. Only lengths are
        /// checked, not whether the birthday is a real date.
        /// </summary>
        public string CheckSurveyData(GdtSurveyData surveyData)
        {
            string msg = "";
            string NEW_LINE = Environment.NewLine;
            string value = surveyData.epid;
            msg += value.Length < 1 ? "Die Patienten-Nummer fehlt." + NEW_LINE : "";
            msg += value.Length > 10 ? "Die Patienten-Nummer ist zu lang ( 10 <" + value + ")." + NEW_LINE : "";

            value = surveyData.patientName;
            msg += value.Length < 1 ? "Der Name des Patienten fehlt." + NEW_LINE : "";
            msg += value.Length > 28 ? "Der Name des Patienten zu lang ( 28 <" + value + ")." + NEW_LINE : "";

            value = surveyData.patientFirstname;
            msg += value.Length < 1 ? "Der Vorname des Patienten fehlt." + NEW_LINE : "";
            msg += value.Length > 28 ? "Der Vorname des Patienten zu lang ( 28 <" + value + ")." + NEW_LINE : "";

            value = surveyData.birthday;
            msg += value.Length < 1 ? "Das Geburtsdatum fehlt." + NEW_LINE : "";
            msg += value.Length > 0 && value.Length != 8 ? "Das Geburtsdatum muss 8 Zeichenlang sein (" + value + ")." + NEW_LINE : "";
            return msg;
        }
        /// <summary>
        /// Both Checke methods return dateValue exactly as passed in; ParseGdtToSurvey routes the
        /// birthday through CheckeSurveyDate.
        /// </summary>
        public string CheckeSurveyTime(bool isDate, string dateValue)
        {
            return dateValue;
        }
        public string CheckeSurveyDate(string dateValue)
        {
           return dateValue;
               
        }


        /// <summary>
        /// Returns the text of the first child element named nodeName, or an empty string when node
        /// is null or has no such child, so callers never receive null.
        /// </summary>
        private string ParseXmlToString(XmlNode node, string nodeName)
        {
            if (node == null)
            {
                return "";
            }
            try
            {
                return node.SelectSingleNode(nodeName).InnerText;

            }
            catch
            {

                return "";
            }

        }

        /// <summary>
        /// Creates an element with no namespace holding the trimmed value as text, which
        /// XmlDocument escapes on output. A null value throws, and the request builders catch that
        /// and return an empty string.
        /// </summary>
        private XmlElement CreateXMLNode(XmlDocument doc, string nodeName, string value)
        {

            XmlElement element = doc.CreateElement(string.Empty, nodeName, string.Empty);
            XmlText text = doc.CreateTextNode(value.Trim());
            element.AppendChild(text);
            return element;

        }

        /// <summary>
        /// Returns the attribute's value, or an empty string when the node is null or lacks that
        /// attribute.
        /// </summary>
        private string ReadAttribute(XmlNode node, string attribName)
        {
            try
            {
                return node.Attributes[attribName].Value;
            }
            catch
            {
                return "";
            }

        }
        /// <summary>
        /// Joins device, time, license and hash in that order, separated by " ,", hashes the result
        /// with MD5, and returns the 16-byte digest as 32 lowercase hex characters. The joined
        /// order differs from the parameter order. The bytes come from Encoding.Default, so
        /// non-ASCII input can hash differently where the default encoding differs.
        /// </summary>
        private static string encryptPassword(string device, string license, string hash, string time)
        {
            // First we will get the string source from all parameters
            string sourceToHashing = device + " ," + time + " ," + license + " ," + hash;
            var md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            var hashBytes = md5.ComputeHash(System.Text.Encoding.Default.GetBytes(sourceToHashing));
            // Now we need the hex representation of the md5 hash, as string
            string pass = BitConverter.ToString(hashBytes).Replace("-", "").ToLower();
            return pass;
        }
    }
}
