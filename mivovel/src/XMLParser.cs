/*
 * Loads the invoice XML named by the DTA_LOAD_FILE setting and maps it into one DtaDataObject.
 * Provider fields come from the first invoice that has a client and an ik. Each invoice then gives
 * one Verordnung with patient, diagnosis and approval data, one Leistung per item and one Position
 * per action of that item. Static helpers read trimmed child text (null when absent) and normalize
 * it: dates to yyyyMMdd, times to an integer such as 2200, amounts to decimal with comma or dot.
 * Missing or unparsable values come through as null, 0 or the original text; they don't stop the
 * parse.
 */
using System;
using System.Globalization;
using System.Xml;
using Terminal.Core;

namespace mivovel
{
    /// <summary>
    /// Reads the invoice file named by the setting DTA_LOAD_FILE (element names of NodeName) into a
    /// DtaDataObject: the provider from the client, one Verordnung per invoice, one Leistung per
    /// item and one Position per action.
    /// </summary>
    class XMLParser
    {
        private static String TAG = typeof(XMLParser).Name;
        /// <summary>
        /// The formats are tried as one set with the invariant culture. A dashed ISO date, a dotted
        /// day-month-year date and eight plain digits all come out as eight digits, year first.
        /// </summary>
        private static readonly string[] DATE_FORMATS = { "yyyy-MM-dd", "dd.MM.yyyy", "yyyyMMdd" };

        public DtaDataObject createDataObject()
        {
            XmlDocument doc = new XmlDocument();
            // There is no catch here: a missing file or malformed XML throws out of
            // createDataObject to the caller.
            doc.Load(AppSettings.Get(AppSettings.DTA_LOAD_FILE));
            // This setting is read once and is the fallback tariff for every action that has none
            // of its own.
            string priceIndicator = AppSettings.Get(AppSettings.DTA_PRICE_INDICATOR);

            DtaDataObject data = new DtaDataObject();
            // The path is relative to the document, so the root element must be named
            // NodeName.invoices; invoice elements anywhere else are not found.
            XmlNodeList invoices = doc.SelectNodes(NodeName.invoices + "/" + NodeName.invoice);
            foreach (XmlNode invoice in invoices)
            {
                XmlNode client = invoice.SelectSingleNode(NodeName.client);
                // The guard is data.ik, so later clients are ignored once an ik has been read. If
                // the first client has no ik element, Text gives null, and the next invoice's
                // client overwrites all provider fields again.
                if (data.ik == null && client != null)
                {
                    data.ik = Text(client, NodeName.ik);
                    data.name1_Leistungserbringer = Text(client, NodeName.name);
                    data.name2_Leistungserbringer = Text(client, NodeName.team_name);
                    data.address_Leistungserbringer = Text(client, NodeName.address);
                    data.zip_Leistungserbringer = Text(client, NodeName.zip);
                    data.city_Leistungserbringer = Text(client, NodeName.city);
                    data.phone_Leistungserbringer = Text(client, NodeName.phone);
                    data.fax_Leistungserbringer = Text(client, NodeName.fax);
                    data.email_Leistungserbringer = Text(client, NodeName.email);
                }

                // patient and sapv may be null. Text returns null for a null node, so their fields
                // below become null instead of throwing.
                XmlNode patient = invoice.SelectSingleNode(NodeName.patient);
                XmlNode sapv = invoice.SelectSingleNode(NodeName.sapv);
                DtaDataObject.Verordnungen verordnung = new DtaDataObject.Verordnungen();
                verordnung.verordnungsISPCRechnungsnummer = Text(invoice, NodeName.number);
                verordnung.nachname = Text(patient, NodeName.last_name);
                verordnung.vorname = Text(patient, NodeName.first_name);
                verordnung.geburtsdatum = Date(Text(patient, NodeName.birthday));
                verordnung.strasseNr = Text(patient, NodeName.address);
                verordnung.plz = Text(patient, NodeName.zip);
                verordnung.wohnort = Text(patient, NodeName.city);
                verordnung.beginnLeistung = Date(Text(patient, NodeName.admission_date));
                verordnung.nameVersicherung = Text(patient, NodeName.hi_name);
                verordnung.versichertenNummer = Text(patient, NodeName.hi_insurance_no);
                verordnung.versichertenKasse = Text(patient, NodeName.hi_insurance_ik);
                verordnung.annahmeStelle = Text(patient, NodeName.hi_recipient_ik);
                // Only the status falls back to an empty string; the other patient fields stay
                // null when missing.
                verordnung.versichertenStatus = Text(patient, NodeName.hi_insurance_status) ?? "";
                verordnung.betriebsstaettennummer = Text(patient, NodeName.betriebsstattennummer);
                // SelectNodes needs a real node, hence this guard; without a patient the diagnosis
                // list stays empty.
                if (patient != null)
                {
                    foreach (XmlNode diagnosis in patient.SelectNodes(NodeName.diagnosis))
                    {
                        verordnung.diagnoseList.Add(new DtaDataObject.Verordnungen.Dia
                        {
                            diagnoseschluessel = Text(diagnosis, NodeName.icdcode),
                            diagnosetext = Text(diagnosis, NodeName.icdname)
                        });
                    }
                }
                verordnung.approved_date = Date(Text(sapv, NodeName.approved_date));
                verordnung.approved_nr = Text(sapv, NodeName.approved_nr);
                verordnung.startDate = Date(Text(sapv, NodeName.start_date));
                verordnung.endDate = Date(Text(sapv, NodeName.end_date));
                verordnung.createdDate = Date(Text(sapv, NodeName.created_date));
                verordnung.overallAmount = Money(Text(invoice, NodeName.overall_amount));
                // overallAmount keeps null for a missing or unparsable total, while amount takes 0
                // in that case.
                verordnung.amount = verordnung.overallAmount ?? 0;

                foreach (XmlNode item in invoice.SelectNodes(NodeName.items + "/" + NodeName.item))
                {
                    DtaDataObject.Verordnungen.Leistungen leistung = new DtaDataObject.Verordnungen.Leistungen();
                    // An item without actions still adds an empty Leistung below.
                    foreach (XmlNode action in item.SelectNodes(NodeName.actions + "/" + NodeName.action))
                    {
                        DtaDataObject.Verordnungen.Leistungen.Positionen position = new DtaDataObject.Verordnungen.Leistungen.Positionen();
                        // Item-level fields are copied onto every position. An item with three
                        // actions gives three positions that share dta_id, name and location but
                        // have their own price, count, day and times.
                        position.positionsnummer = Text(item, NodeName.dta_id);
                        position.name = Text(item, NodeName.dta_name);
                        position.location = Text(item, NodeName.dta_location_name);
                        position.einzelbetrag = Money(Text(action, NodeName.price)) ?? 0;
                        // The count also goes through Money, so a value such as "1,5" becomes 1.5.
                        // A missing count becomes 0.
                        position.anzahl = Money(Text(action, NodeName.ammount_action)) ?? 0;
                        position.datum = Date(Text(action, NodeName.day));
                        position.uhrzeit = Time(Text(action, NodeName.start_time));
                        position.uhrzeitBis = Time(Text(action, NodeName.end_time));
                        // price_indicator of the action, else the setting, else the field's default
                        string tarif = Text(action, NodeName.tarifkennzeichen);
                        // An empty tarifkennzeichen element counts as missing, so the setting is
                        // used instead. When both are empty the property is never assigned and
                        // keeps whatever DtaDataObject gives it.
                        if (!string.IsNullOrEmpty(tarif))
                        {
                            position.tarifkennzeichen = tarif;
                        }
                        else if (!string.IsNullOrEmpty(priceIndicator))
                        {
                            position.tarifkennzeichen = priceIndicator;
                        }
                        leistung.positionenList.Add(position);
                    }
                    verordnung.leistungenList.Add(leistung);
                }
                data.verordnungList.Add(verordnung);
            }
            // The count is of invoice elements, which is also the number of Verordnungen added by
            // this call.
            Log.Info(TAG, invoices.Count + " invoices");
            return data;
        }

        /// <summary>
        /// The trimmed text of the child element, null when it is missing.
        /// </summary>
        private static string Text(XmlNode node, string name)
        {
            // The name is an XPath relative to the node, and only the first match is used.
            // InnerText joins the text of all descendants.
            XmlNode child = node == null ? null : node.SelectSingleNode(name);
            return child == null ? null : child.InnerText.Trim();
        }

        /// <summary>
        /// yyyyMMdd, the form FillDataO writes; a text in no known form stays as it is.
        /// </summary>
        private static string Date(string text)
        {
            DateTime date;
            // Null text fails TryParseExact, so Date(null) returns null.
            if (DateTime.TryParseExact(text, DATE_FORMATS, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                return date.ToString("yyyyMMdd");
            }
            return text;
        }

        /// <summary>
        /// "22:00" or "2200" as 2200; null when there is no time.
        /// </summary>
        private static int? Time(string text)
        {
            int time;
            // Colons are removed before the integer parse: "22:00" gives 2200 and "7:30" gives
            // 730. "22.00" fails and gives null.
            if (text != null && int.TryParse(text.Replace(":", ""), out time))
            {
                return time;
            }
            return null;
        }

        private static decimal? Money(string text)
        {
            decimal value;
            // Commas become dots before parsing with the invariant culture, so "12,50" gives
            // 12.50. A value with both separators, such as "1.234,50", turns into "1.234.50",
            // fails, and gives null.
            if (text != null && decimal.TryParse(text.Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out value))
            {
                return value;
            }
            return null;
        }
    }
}
