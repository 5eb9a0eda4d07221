using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace mivovel
{
    /// <summary>
    /// Checks the values that FillDataO writes: each Check method returns the text to write and
    /// notes a message for a missing or malformed value, naming patientName where it is set.
    /// </summary>
    class CheckValidData
    {
        private static String TAG = typeof(CheckValidData).Name;

        private List<string> errorList = new List<string>();
        private string wrongAnnahmeIK;

        public string patientName { get; set; }

        public CheckValidData()
        {
            patientName = "";
        }

        #region errors
        public void WriteError(string msg)
        {
            errorList.Add(patientName.Length > 0 ? patientName + ": " + msg : msg);
        }

        public bool hasErrors()
        {
            return errorList.Count > 0;
        }

        public string GetErrorList()
        {
            return string.Join(Environment.NewLine, errorList);
        }
        #endregion

        #region checks
        private string Required(string name, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                WriteError("Der Wert " + name + " fehlt.");
                return "";
            }
            return value;
        }

        private string Date(string name, string value)
        {
            DateTime date;
            value = Required(name, value);
            if (value.Length > 0 && !DateTime.TryParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                WriteError("Der Wert " + name + " ist kein Datum JJJJMMTT (" + value + ").");
            }
            return value;
        }

        private string Time(string name, string value)
        {
            value = Required(name, value);
            if (value.Length > 0)
            {
                value = value.PadLeft(4, '0');
                if (!Regex.IsMatch(value, "^([01][0-9]|2[0-3])[0-5][0-9]$"))
                {
                    WriteError("Der Wert " + name + " ist keine Uhrzeit HHMM (" + value + ").");
                }
            }
            return value;
        }

        /// <summary>
        /// Header values: the IKs and names of provider and insurer.
        /// </summary>
        public string CheckData(string name, string value)
        {
            return Required(name, value);
        }

        /// <summary>
        /// Values of a prescription; the dates as yyyyMMdd, the country code may stay empty.
        /// </summary>
        public string CheckVerordnung(string name, string value)
        {
            if (name == "verordnung.laenderkennzeichen")
            {
                return value ?? "";
            }
            if (name == "verordnung.geburtsdatum" || name == "verordnung.beginnLeistung" || name == "verordnung.approved_date"
                || name == "verordnung.startDate" || name == "verordnung.endDate" || name == "verordnung.createdDate")
            {
                return Date(name, value);
            }
            return Required(name, value);
        }

        public string CheckPos(string name, string value)
        {
            return name == "position.datum" ? Date(name, value) : Required(name, value);
        }

        /// <summary>
        /// The start time of a position, as four digits.
        /// </summary>
        public string CheckPos(string name, string time, string datum)
        {
            return Time(name, time);
        }

        /// <summary>
        /// The end time of a position, as four digits.
        /// </summary>
        public string CheckPos(string name, string startTime, string endTime, string datum)
        {
            return Time(name, endTime);
        }

        public string CheckAmount(decimal amount)
        {
            return amount.ToString("0.00", CultureInfo.InvariantCulture).Replace(".", ",");
        }

        public string CheckMoney(string name, decimal? value)
        {
            if (value == null)
            {
                WriteError("Der Wert " + name + " fehlt.");
                return "";
            }
            return CheckAmount((decimal)value);
        }

        public bool CheckDiagList(List<DtaDataObject.Verordnungen.Dia> diagnoseList)
        {
            if (diagnoseList == null || diagnoseList.Count < 1)
            {
                WriteError("Es fehlt die Diagnose.");
                return false;
            }
            return true;
        }

        public string CheckDia(string name, string value)
        {
            return Required(name, value);
        }

        /// <summary>
        /// Notes a prescription whose receiving office differs from the one in the header;
        /// WriteIKError writes that note.
        /// </summary>
        public void CheckValidAnnahmeIK(string annahmeIK, string checkedAnnahmeIK)
        {
            wrongAnnahmeIK = !string.IsNullOrEmpty(annahmeIK) && annahmeIK != checkedAnnahmeIK ? annahmeIK : null;
        }

        public void WriteIKError()
        {
            if (wrongAnnahmeIK != null)
            {
                WriteError("Die Annahmestelle " + wrongAnnahmeIK + " weicht von der Annahmestelle der Rechnung ab.");
                wrongAnnahmeIK = null;
            }
        }
        #endregion
    }
}
