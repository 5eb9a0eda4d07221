/*
 * Holds one patient's data as strings, plus a list of diagnosis codes and a list of surveys; each
 * survey has a day, a time and ordered documentation lines. GdtParser fills these from GDT text or
 * from a scores reply, and reads them back to build XML requests and outgoing GDT.
 */
using System.Collections.Generic;
namespace GDT_Service
{
    class GdtSurveyData
    {



        /// <summary>
        /// Grows only through AddDia; GetDiaList hands out this list itself, so callers can change
        /// it directly.
        /// </summary>
        private List<string> mDiaList;
        private List<GdtSurvey> mSurveyList;
        public string patientName
        {
            get; set;
        }
        public string patientFirstname
        {
            get; set;
        }
        public string birthday
        {
            get; set;
        }
        public string epid
        {
            get; set;
        }
        public string residence
        {
            get; set;
        }
        public string street
        {
            get; set;
        }
        public string insuranceStatus
        {
            get; set;
        }
        public string height
        {
            get; set;
        }
        public string weight
        {
            get; set;
        }
        public string insuranceNumber
        {
            get; set;
        }
        public string insuranceIk
        {
            get; set;
        }
        public string insuranceName
        {
            get; set;
        }
        /// <summary>
        /// since and endTime are read only by GetPatientScoresSend, and only when they are longer
        /// than two characters.
        /// </summary>
        public string since
        {
            get; set;
        }
        public string endTime
        {
            get; set;
        }
        public string sex
        {
            get; set;
        }
        public string motherTongue
        {
            get; set;
        }
        public string email
        {
            get; set;
        }
        /// <summary>
        /// Every string starts empty rather than null, because GdtParser calls Trim and reads
        /// Length on them without null checks.
        /// </summary>
        public GdtSurveyData()
        {
            patientName = "";
            patientFirstname = "";
            birthday = "";
            epid = "";
            residence = "";
            street = "";
            insuranceStatus = "";
            height = "";
            weight = "";
            insuranceNumber = "";
            insuranceIk = "";
            insuranceName = "";
            mDiaList = new List<string>();
            mSurveyList = new List<GdtSurvey>();
            since = "";
            endTime = "";
            sex = "";
            motherTongue = "";
            email = "";

        }

        public void AddSurvey(GdtSurvey survey)
        {
            mSurveyList.Add(survey);
        }

        public List<GdtSurvey> GetSurveyList()
        {
            return mSurveyList;
        }

        public void AddDia(string dia)
        {
            mDiaList.Add(dia);
        }

        public List<string> GetDiaList()
        {
            return mDiaList;
        }


    }
    class GdtSurvey
    {
        /// <summary>
        /// surveyDay holds ddMMyyyy and surveyTime holds HHmmss; both stay empty when a reply's
        /// datetime did not parse.
        /// </summary>
        public string surveyDay
        {
            get; set;
        }
        public string surveyTime
        {
            get; set;
        }

        /// <summary>
        /// Order matters here: GdtParser writes index 0 under n6227 and the rest under n6228, and
        /// adds the survey day to index 1.
        /// </summary>
        private List<string> mDocumentions;


        public GdtSurvey()
        {
            surveyDay = "";
            surveyTime = "";


            mDocumentions = new List<string>();

        }

        public List<string> GetDocumentions()
        {
            return mDocumentions;
        }
        public void AddDocu(string textString)
        {
            mDocumentions.Add(textString);
        }


    }
}
