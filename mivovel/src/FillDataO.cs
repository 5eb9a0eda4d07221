/*
 * Turns one imported DtaDataObject into billing files, one set per health insurer IK, in an
 * EDIFACT-style segment format. splitDataObject groups prescriptions by versichertenKasse, reads
 * the next running number for each group and calls createBill. createBill builds an interchange: a
 * UNB header, an SLGA message with totals and an SLLA message with per-prescription segments, all
 * checked through the shared CheckValidData instance. If that validator reports errors,
 * NotValidValueException is thrown and nothing is written. Otherwise the stored running number is
 * advanced, and writeBill writes the order record, the payload in two folders, and a text and PDF
 * cover sheet. testindikator decides both the UNB test flag and the ESOL0/TSOL0 file prefix, so
 * set it before createBill.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.IO;
using Terminal.Core;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using System.Linq;
using System.Text.RegularExpressions;
using Terminal.Core.Dta;
using System.Globalization;

namespace mivovel
{
    /// <summary>
    /// Not thread-aware: the counters are local to createBill, but validData and testindikator are
    /// shared by every call made on one instance.
    /// </summary>
    class FillDataO
    {
        #region Variables

        /// <summary>
        /// One validator lives as long as this object, so every createBill call made by one
        /// splitDataObject run reports to the same instance, and hasErrors is read from it.
        /// </summary>
        private CheckValidData validData;
        private static string TAG = typeof(FillDataO).Name;

        /// <summary>
        /// Written as the last UNB element. In createAuftragsdatei, 2 selects the ESOL0 order and
        /// file prefix and any other value selects TSOL0.
        /// </summary>
        private int testindikator = 2;

        #endregion

        #region Constructor

        public FillDataO()
        {
            this.validData = new CheckValidData();
        }

        #endregion

        #region Functions public

        /// <summary>
        /// Must be called before createBill to take effect, because the value is read both while
        /// building UNB and while naming the order file.
        /// </summary>
        public void setTestIndikator(int testIndikator)
        {
            this.testindikator = testIndikator;
        }

        /**
         * Erstelle den FineStream Tree.
         */
        public bool createBill(DtaDataObject dataObject, bool isAbrechnungsstelle, NumberBill laufendeNummer)
        {

            // Counts UNH messages. It gives each message its reference (00001, 00002) and the
            // message count written in UNZ.
            int ahmCounter = 0; //counter Allgemeine Heilmittelverordnung
            // Counts the segments of the SLGA message for its UNT. The increments are not placed
            // next to the segments they stand for, but the total comes out equal to the segments
            // from UNH to UNT. Example with two status groups: UNH, FKT, REC, GES, two GES, NAM,
            // UNT gives 8.
            int segmentCounter = 0;
            // Counts every segment of the SLLA message, UNH and UNT included, one increment per
            // appended segment.
            int checkCounter = 0;
            // Sum of all prescriptions' overallAmount. It is written in the first GES and handed
            // to the cover sheet.
            decimal billOverallAmount = 0;
            // Holds per-group sums keyed by the two-digit status code. SortedDictionary makes the
            // GES lines come out in ascending key order (11, 31, 51, 99).
            SortedDictionary<string, decimal> overallAmountDictionary = new SortedDictionary<string, decimal>();

            StringBuilder billSb = new StringBuilder();
            string invoiceFkt, nameVersicherung = "", versichertenStatus = "", checkedAnnahmeIK; //Strings

            // Nachrichten-Kopfsatz

            billSb.Append("UNB+UNOC:3");    // character set
            // Sender element of UNB: the provider IK, passed through the validator.
            billSb.Append("+" + validData.CheckData("dataObject.ik", dataObject.ik)); //Krankenhaus/Lieferant

            // Wenn eine Annahmestelle im Datensatz nicht definiert ist,
            // ist der IK der Krankenkasse als Annahmestelle zu übermitteln.
            if (dataObject.ik_Annahme == null)
            {
                // A null or empty ik_Annahme falls back to the insurer IK. The same choice is
                // repeated in writeBill and createAuftragsdatei, so the UNB recipient and the send
                // folder stay in step.
                checkedAnnahmeIK = validData.CheckData("dataObject.ik_EM", dataObject.ik_EM);
            }
            else if (dataObject.ik_Annahme.Length < 1)
            {
                checkedAnnahmeIK = validData.CheckData("dataObject.ik_EM", dataObject.ik_EM);
            }
            else
            {
                checkedAnnahmeIK = validData.CheckData("dataObject.iKAnnahme", dataObject.ik_Annahme);
            }
            // checkedAnnahmeIK is kept because each prescription's annahmeStelle is later compared
            // against it.
            billSb.Append("+" + checkedAnnahmeIK); //Annahmestelle/Abrechnungsstelle
            DateTime now = DateTime.Now;
            // Date and time element as yyyyMMdd:HHmm. The same now value also feeds the REC date
            // and the month in the sender name.
            billSb.Append("+" + now.ToString("yyyyMMdd") + ":" + now.ToString("HHmm")); //Datum:Uhrzeit JETZT
            // Wenn das Feld leer gelassen wird oder ausschließlich die Zeichen "0" beinhaltet, 
            // wird dies vom DTA-Verfahren temporär wieder auf "1" gesetzt. 
            // Es findet auf Basis der zugehörigen Abrechnungsdaten eine Prüfung auf Doppelleistung statt.
            billSb.Append("+" + laufendeNummer.runningNumber.PadLeft(5, '0'));
            // Application reference element, a fixed value.
            billSb.Append("+O"); //Anwendungsreferenz

            // ik is checked a second time so the sender name below can be derived from the checked
            // value.
            string ik = validData.CheckData("dataObject.ik", dataObject.ik);
            try
            {
                // Takes six characters from index 2 of the IK. An IK of 123456789 in May would
                // give SL345678S05. With fewer than eight characters Substring throws, and the
                // empty catch leaves this element out of UNB entirely.
                var nameAus = "SL" + ik.Substring(2, 6) + "S" + now.ToString("MM");
                billSb.Append("+" + nameAus); //Kennung des Absenders
            }
            catch (Exception) { }

            // Ends UNB with the segment terminator ' and a newline. Each segment in this format
            // ends the same way.
            billSb.Append("+" + testindikator + "'\n"); //Testindikator

            segmentCounter++;

            // NachrichtEN-Kopfsatz
            //Nachricht 1
            billSb.Append("UNH");
            // ahmCounter becomes 1, so the SLGA message gets reference 00001. The matching UNT at
            // the end of this message repeats +00001.
            ahmCounter++;
            billSb.Append("+" + ahmCounter.ToString("00000")); //eigene Automatisch erstellte Nachrichten-Nr.
            billSb.Append("+SLGA");//Kennung der Message
            // Message version suffix, appended as a fixed string.
            billSb.Append(":16:0:0'\n");

            segmentCounter++;

            // Fehlerkorrektur
            string fktSegment;
            // FKT is built as a string, not directly in billSb, because a shortened copy of it is
            // also needed for the invoice message.
            fktSegment = "FKT+01+";
            fktSegment += "+" + validData.CheckData("dataObject.ik", dataObject.ik); //Krankenhaus/Lieferant IK
            fktSegment += "+" + validData.CheckData("dataObject.ik_EM", dataObject.ik_EM);//kostenträger IK
            fktSegment += "+" + validData.CheckData("dataObject.ik_EM", dataObject.ik_EM); //? IK der Krankenkasse?

            // invoiceFkt is the FKT segment without the trailing provider IK; it is reused as the
            // FKT line of the invoice message, while the first message gets the full line.
            invoiceFkt = fktSegment + "+'\n";
            // Only the SLGA copy ends with the provider IK again. invoiceFkt was captured before
            // this append.
            fktSegment += "+" + validData.CheckData("dataObject.ik", dataObject.ik) + "'\n"; //Krankenhaus/Lieferant erneut
            billSb.Append(fktSegment);

            segmentCounter++;

            // Transaktions- Identifikation TAN nach §302
            string recSegment = "REC+";
            /* REC7.2 */
            recSegment += laufendeNummer.GlobalInvoiceNumber;

            // The REC segment combines GlobalInvoiceNumber with :0, today's date and a trailing 1.
            // The identical string is reused in the SLLA message, so both messages carry the same
            // invoice number and date.
            recSegment += ":0+" + now.ToString("yyyyMMdd") + "+1" + "\'\n";
            billSb.Append(recSegment);

            // Rechnung
            StringBuilder invBill = new StringBuilder();
            //Nachrichten-Kopfsatz

            invBill.Append("UNH");
            // Second message: ahmCounter becomes 2 and checkCounter starts at 1 for this UNH.
            ahmCounter++;
            checkCounter++;
            invBill.Append("+" + ahmCounter.ToString("00000"));
            invBill.Append("+SLLA");
            // Built in a separate StringBuilder because it must follow the SLGA message. The SLGA
            // message cannot be closed until all prescriptions have been summed.
            invBill.Append(":16:0:0'\n");

            checkCounter++;
            // FKT and REC in the invoice message are each counted in checkCounter just before
            // being appended.
            invBill.Append(invoiceFkt);
            checkCounter++;
            invBill.Append(recSegment);

            // An empty list only records an error. The loop then runs zero times, and the throw
            // after the hasErrors check stops the bill if the validator counts that error.
            if (dataObject.verordnungList.Count < 1)
            {
                validData.WriteError("Es fehlen alle Verordnungen bei einem Patienten");
            }


            // Sequence number written into each INV segment. The first prescription gets 0, the
            // next 1, and so on.
            var versCounter = 0;
            foreach (DtaDataObject.Verordnungen verordnung in dataObject.verordnungList)
            {
                nameVersicherung = verordnung.nameVersicherung;

                // Set before any check in this iteration and cleared at its end, so it names the
                // current patient only while that prescription is validated.
                validData.patientName = verordnung.nachname + ", " + verordnung.vorname;

                checkCounter++;
                invBill.Append("INV");
                invBill.Append("+" + validData.CheckVerordnung("verordnung.versichertenNummer", verordnung.versichertenNummer));
                invBill.Append("+" + validData.CheckVerordnung("verordnung.versichertenStatus", verordnung.versichertenStatus));
                // The empty element before versCounter and the trailing + keep the element
                // positions of INV fixed.
                invBill.Append("++" + versCounter.ToString() + "+");
                versCounter++;
                invBill.Append("'\n");
                //Versichertenstammdaten
                checkCounter++;
                invBill.Append("NAD");
                // Names are validated first and escaped afterwards. Street and town are escaped
                // first and validated afterwards, so the validator sees release characters in
                // those two fields.
                invBill.Append("+" + ReplaceString(validData.CheckVerordnung("verordnung.nachname", verordnung.nachname)));
                invBill.Append("+" + ReplaceString(validData.CheckVerordnung("verordnung.vorname", verordnung.vorname)));
                invBill.Append("+" + validData.CheckVerordnung("verordnung.geburtsdatum", verordnung.geburtsdatum));
                invBill.Append("+" + validData.CheckVerordnung("verordnung.strasseNr", ReplaceString(verordnung.strasseNr)));
                invBill.Append("+" + validData.CheckVerordnung("verordnung.plz", verordnung.plz));
                invBill.Append("+" + validData.CheckVerordnung("verordnung.wohnort", ReplaceString(verordnung.wohnort)));
                invBill.Append("+" + validData.CheckVerordnung("verordnung.laenderkennzeichen", verordnung.laenderkennzeichen));
                invBill.Append("'\n");

                //Verordnungsspezifische-Zusatzdaten
                checkCounter++;
                invBill.Append("ERS");
                // Service start date, written as the only element of ERS.
                var start = validData.CheckVerordnung("verordnung.beginnLeistung", verordnung.beginnLeistung);
                invBill.Append("+" + start); // Beginn der Leistung
                invBill.Append("'\n");

                // Compares this prescription's annahmeStelle with the IK used in UNB. WriteIKError
                // is then asked to record any mismatch found.
                validData.CheckValidAnnahmeIK(verordnung.annahmeStelle, checkedAnnahmeIK);
                validData.WriteIKError();

                if (verordnung.leistungenList.Count < 1)
                {
                    validData.WriteError("Es fehlen alle Leistungen bei einem Patienten");
                }

                // Prescriptions hold groups of services, and each group holds positions. Every
                // position produces one ESP plus its ZZL lines.
                foreach (var positionen in verordnung.leistungenList)
                {
                    if (positionen.positionenList.Count < 1)
                    {
                        validData.WriteError("Es fehlen Positonen in einer Leistung");
                    }
                    //Leistungspositionen n
                    foreach (var position in positionen.positionenList)
                    {
                        checkCounter++;
                        invBill.Append("ESP");
                        // Billing code and tariff mark form one composite element, separated by a
                        // colon.
                        invBill.Append("+" + validData.CheckPos("position.abrechnungscode", position.abrechnungscode));
                        invBill.Append(":" + validData.CheckPos("position.tarifkennzeichen", position.tarifkennzeichen));
                        invBill.Append("+" + validData.CheckPos("position.positionsnummer", position.positionsnummer));
                        // Quantity goes through CheckAmount and unit price through CheckMoney.
                        // Only the validators' return values reach the segment.
                        invBill.Append("+" + validData.CheckAmount(position.anzahl));
                        var einzelbetrag = validData.CheckMoney("position.einzelbetrag", position.einzelbetrag);
                        invBill.Append("+" + einzelbetrag);

                        // The trailing empty element keeps ESP at a fixed number of elements.
                        invBill.Append ("+'\n");

                        //Zusatzzeilen Leistung ZZL
                        StringBuilder zzlSb = new StringBuilder();
                        // One ZZL line is built once and appended repeatedly below.
                        zzlSb.Append("ZZL");
                        var startDatum = validData.CheckPos("position.datum", position.datum);
                        var uhrzeitVon = validData.CheckPos("position.uhrzeit_", position.uhrzeit.ToString(), position.datum);
                        // uhrzeitBis is checked against the start time as well, so CheckPos can
                        // relate both; the null-conditional keeps a missing time from throwing.
                        var uhrzeitBis = validData.CheckPos("position.uhrzeitBis", position.uhrzeit?.ToString() ?? "", position.uhrzeitBis?.ToString() ?? "", position.datum);   
                        // The end date defaults to the start date. It changes only in the
                        // overnight case below.
                        var endDatum = startDatum;

                        //correct time format for night times (20:00 to 06:00) of next day
                        if(!string.IsNullOrEmpty(startDatum) && !string.IsNullOrEmpty(uhrzeitVon) && Regex.IsMatch(uhrzeitVon, "^\\d{4}$") && !string.IsNullOrEmpty(uhrzeitBis) && Regex.IsMatch(uhrzeitBis, "^\\d{4}$")) {
                            // A start after the end, such as 2200 to 0600, is taken to cross
                            // midnight. The end date then becomes the day after startDatum.
                            if (String.Compare(uhrzeitVon, uhrzeitBis) > 0)
                            {
                                // The parse uses the current culture and throws unless startDatum
                                // is exactly yyyyMMdd. Such an exception is not caught here and
                                // reaches the general catch in splitDataObject.
                                var date = DateTime.ParseExact(startDatum, "yyyyMMdd", null);
                                var nextday = date.AddDays(1);
                                endDatum = nextday.ToString("yyyyMMdd");
                            }
                        }

                        zzlSb.Append("+" + startDatum);
                        zzlSb.Append("+" + uhrzeitVon); //[HHMM]
                        zzlSb.Append("+" + endDatum);
                        // The two empty elements after the end time keep the ZZL layout fixed.
                        zzlSb.Append("+" + uhrzeitBis + "++"); //[HHMM]
                        zzlSb.Append("'\n");

                        // ZZL is repeated anzahl times and each copy is counted. An anzahl of 3
                        // gives three identical ZZL lines after the one ESP.
                        for(var i = 0; i < position.anzahl; i++)
                        {
                            checkCounter++;
                            invBill.Append(zzlSb);
                        }
                        
                    }
                }
                checkCounter++;
                invBill.Append("ZSP");// Zusätzliche Angaben zur Leistung + Steuerdaten
                // ZSP carries the site number, a fixed number, the approval date, an empty element
                // and the prescription's start and end dates.
                invBill.Append("+" + validData.CheckVerordnung("verordnung.betriebsstaettennummer", verordnung.betriebsstaettennummer)); // Identifikationsmerkmal erbringendes Krankenhaus / Apotheke
                invBill.Append("+333333300"); // Artznummer / Therapeutennummer
                invBill.Append("+" + validData.CheckVerordnung("verordnung.approved_date", verordnung.approved_date)); // Genehmigungsdatum
                invBill.Append("++" + validData.CheckVerordnung("verordnung.startDate", verordnung.startDate)); //Beginn Verordnung
                invBill.Append("+" + validData.CheckVerordnung("verordnung.endDate", verordnung.endDate)); // Ende Verordnung
                invBill.Append("'\n");

                // DIA segments are written only when CheckDiagList returns true. Otherwise no
                // diagnosis line appears and checkCounter is unchanged.
                if (validData.CheckDiagList(verordnung.diagnoseList))
                {
                    foreach (var diagnose in verordnung.diagnoseList)
                    {
            
                        checkCounter++;
                        invBill.Append("DIA"); // Diagnose
                        // Diagnosis code and text are validated first and then escaped, because
                        // either may contain separator characters.
                        invBill.Append("+" + ReplaceString(validData.CheckDia("dia.diagnoseschluessel", diagnose.diagnoseschluessel)));
                        invBill.Append("+" + ReplaceString(validData.CheckDia("dia.diagnosetext", diagnose.diagnosetext)));
                        invBill.Append("'\n");
                    }
                }


                checkCounter++;
                invBill.Append("SKZ");  // Steuerdaten überweisende Verordnung
                // Approval number and prescription date, followed by a fixed code.
                invBill.Append("+" + validData.CheckVerordnung("verordnung.approved_nr", verordnung.approved_nr)); // Identifikationsmerkmal
                invBill.Append("+" + validData.CheckVerordnung("verordnung.createdDate", verordnung.createdDate)); // Datum der Verordnung
                invBill.Append("+O1");
                invBill.Append("'\n");

                checkCounter++;
                invBill.Append("BES");
                // BES holds the validated prescription total. The raw value is added to the sums
                // below.
                invBill.Append("+" + validData.CheckMoney("verordnung.overallAmount", verordnung.overallAmount)); //Summe der Beträge
                invBill.Append("'\n");

                // .Value throws on a null amount. That exception is not caught here and ends in
                // the general catch of splitDataObject.
                billOverallAmount += verordnung.overallAmount.Value;

                // Only the first character of the status decides the group: 5 gives 51, 3 gives
                // 31, 1 gives 11, and anything else, including an empty status, gives 99. A status
                // starting with 5 is summed under 51.
                char statusKey = verordnung.versichertenStatus.Length >= 1 ? verordnung.versichertenStatus[0] : '0';
                switch (statusKey)
                {
                    case '5':
                        versichertenStatus = "51";
                        break;
                    case '3':
                        versichertenStatus = "31";
                        break;
                    case '1':
                        versichertenStatus = "11";
                        break;
                    default:
                        versichertenStatus = "99";
                        break;
                }

                // The entry is created with zero the first time a group is seen, so the += below
                // always has a key to add to.
                if (!(overallAmountDictionary.ContainsKey(versichertenStatus)))
                {
                    overallAmountDictionary.Add(versichertenStatus, decimal.Zero);
                }

                overallAmountDictionary[versichertenStatus] += verordnung.overallAmount.Value;

                // Cleared so later messages from the validator are not tied to this patient.
                validData.patientName = "";
            }

            // Closes the SLLA message. One prescription with one position of quantity 1 and no
            // diagnoses counts UNH, FKT, REC, INV, NAD, ERS, ESP, ZZL, ZSP, SKZ, BES and UNT,
            // which gives 000012.
            checkCounter++;
            invBill.Append("UNT");
            invBill.Append("+" + checkCounter.ToString().PadLeft(6, '0'));
            invBill.Append("+00002'\n");

            // Counted here for the SLGA message, so that the message's final segment count is
            // reached (see segmentCounter).
            segmentCounter++;

            //Gesamtsummenblock mit Berücksichtigung aller Ersatzkassen
            billSb.Append("GES");
            // The first GES holds the total over all groups under key 00, followed by one GES per
            // status group.
            billSb.Append("+00");

            //Summeformatierung anpassen
            string format = String.Format("{0:f}", billOverallAmount);
            format = ReplacePoint(format);
            billSb.Append("+" + format + "+" + format + "'\n");

            foreach (var statusAmount in overallAmountDictionary)
            {
                segmentCounter++;
                string formatStatus = ReplacePoint(String.Format("{0:f}", statusAmount.Value));

                // The same amount is written twice, as it is for the total line.
                billSb.Append("GES+" + statusAmount.Key + "+" + formatStatus + "+" + formatStatus + "'\n");
            }

            billSb.Append("NAM");
            segmentCounter++;

            // The branch is chosen by name1_AbrechnungStelle, but the values written are the
            // Leistungserbringer names. A missing or one-character name1_AbrechnungStelle writes
            // name2 plus an empty element.
            if (dataObject.name1_AbrechnungStelle == null)
            {
                billSb.Append("+" + ReplaceString(validData.CheckData("dataObject.name2_Leistungserbringer", dataObject.name2_Leistungserbringer)) + "+");
            }
            else if (dataObject.name1_AbrechnungStelle.Length < 2)
            {
                billSb.Append("+" + ReplaceString(validData.CheckData("dataObject.name2_Leistungserbringer", dataObject.name2_Leistungserbringer)) + "+");
            }
            else
            {
                billSb.Append("+" + ReplaceString(validData.CheckData("dataObject.name1_Leistungserbringer", dataObject.name1_Leistungserbringer)));//Empfänger
                // Unlike the other name fields, name2 is escaped here without passing through the
                // validator.
                billSb.Append("+" + ReplaceString(dataObject.name2_Leistungserbringer)); //Leistungserbringer
            }
            billSb.Append("++" + "'\n");
            billSb.Append("UNT");

            segmentCounter++;

            // Six-digit count for the SLGA message. Eight segments give 000008.
            billSb.Append("+" + segmentCounter.ToString().PadLeft(6, '0'));
            billSb.Append("+00001'\n");

            //Einzelrechnungen anfügen
            billSb.Append(invBill.ToString());

            // UNZ repeats the message count (000002) and the same five-digit running number that
            // UNB carries.
            billSb.Append("UNZ+" + ahmCounter.ToString("000000") + "+" + laufendeNummer.runningNumber.PadLeft(5, '0') + "'\n");

            // Files and the running number are touched only when validation passed. A failed bill
            // therefore leaves the stored number where it was, and the next attempt reuses it.
            if (!validData.hasErrors())
            {
                // Save running number per receiving IK to generate unique transfer numbers
                string running_number_name = dataObject.ik_EM;
                // Keyed by the insurer IK, the same key GetLaufendeNummer reads.
                Running running = Running.Get(running_number_name);
                if (running == null)
                {
                    // A new Running entry stores 1, the number GetLaufendeNummer returned for an
                    // unknown IK, so the stored number always equals the number just used.
                    running = new Running { Institution = running_number_name, CurrentNumber = 1 };
                } else
                {
                    // Wraps like GetLaufendeNummer: a stored 41 was used as 42 and is saved as 42,
                    // while 999 becomes 0. The stored number thus equals the one just used.
                    ++running.CurrentNumber;
                    running.CurrentNumber %= 1000;
                }

                running.Save();
            }
            else
            {
                // Carries the validator's collected messages. splitDataObject turns them into an
                // error file and a dialog.
                throw new NotValidValueException(validData.GetErrorList());
            }

            // Any exception thrown while writing files passes through to the caller.
            return writeBill(dataObject, billSb.ToString(), laufendeNummer, nameVersicherung, billOverallAmount);

        }
        #endregion

        #region Functions private

        // Creates auftragsdatensatz and saves it to a folder.
        // Saves the bill to a folder.
        private bool writeBill(DtaDataObject data, string bill, NumberBill laufendeNummer, string nameVersicherung, decimal gesamtSumme)
        {
            // Create Auftragsdatensatz File
            string auftragsDateiName = createAuftragsdatei(bill, data, laufendeNummer);


            
            
                // The whole EDIFACT text goes to the info log before anything is written.
                Log.Info(TAG, bill);

                // Same folder choice as in createAuftragsdatei, which has already created it. The
                // payload file has no extension and sits beside the .AUF file of the same base
                // name.
                string path = "";
                string savePath = AppSettings.Get(AppSettings.DTA_SAVE_DIR, string.Empty);

                // Ziel
                if (data.ik_Annahme == null)
                {
                    path = savePath + "\\Versand\\" + data.ik_EM + "\\" + auftragsDateiName;
                } else if (data.ik_Annahme.Length < 1)
                {
                    path = savePath + "\\Versand\\" + data.ik_EM + "\\" + auftragsDateiName;
                } else
                {
                    path = savePath + "\\Versand\\" + data.ik_Annahme + "\\" + auftragsDateiName;
                }

                // Ziel/Archiv
                string savePathArchive = savePath + "\\" + data.ik_EM + "\\" + auftragsDateiName;

                // Rechnung
                Log.Verbose(TAG, "PATH:  " + path);
                // ISO 8859-1, the character set UNOC that UNB names: one byte per character, as the
                // order file's byte count takes it.
                System.IO.File.WriteAllText(path, bill, Encoding.GetEncoding("ISO-8859-1"));

                // The same bytes are written to the archive path. WriteAllText overwrites an
                // existing file of that name.
                System.IO.File.WriteAllText(savePathArchive, bill, Encoding.GetEncoding("ISO-8859-1"));

                // URbelege erstellen
                CreateUrbelege(data, auftragsDateiName, laufendeNummer, nameVersicherung, gesamtSumme);
       
            // Always true when reached. Failures surface only as exceptions.
            return true;
        }

        /// <summary>
        /// Prefixes each separator character with the release character ?. The ? itself must be
        /// doubled first: done last, A+B would turn into A?+B and then A??+B. A null input throws.
        /// </summary>
        private string ReplaceString(string oldString)
        {
            oldString = oldString.Replace("?", "??");
            oldString = oldString.Replace(":", "?:");
            oldString = oldString.Replace("+", "?+");
            oldString = oldString.Replace(",", "?,");
            oldString = oldString.Replace("'", "?'");

            return oldString;
        }

        /// <summary>
        /// Swaps every point for a comma. Values from {0:f} carry no group separators, so only the
        /// decimal point is affected.
        /// </summary>
        private string ReplacePoint(string oldString)
        {
            oldString = oldString.Replace(".", ",");

            return oldString;
        }

        // Gewuenschtes Format: yyyyMMdd
        private DateTime parseDate(string time)
        {
            // Invariant culture with an exact pattern: anything but eight yyyyMMdd digits throws
            // FormatException.
            return DateTime.ParseExact(time, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
        }

        /**
         * Teilt den uebergebenen DataObject auf Krankenkassen auf und 
         * erzeugt fuer jede Krankenkasse einen FineStream Tree.
         */
        public bool splitDataObject(DtaDataObject mData)
        {
            // The outer try turns validation failures and every other exception into a dialog and
            // a false result, so callers get a bool and never an exception.
            try
            {
                List<DtaDataObject> dataList = new List<DtaDataObject>();
                // A sorted set drops duplicate insurer IKs and makes the bills come out in
                // ascending IK order.
                SortedSet<string> kassenIKs = new SortedSet<string>();

                try
                {
                    //Liste mit Versicherungs-IKs fuellen (Dubletten sind entfernt).
                    foreach (DtaDataObject.Verordnungen verordnung in mData.verordnungList)
                    {
                        kassenIKs.Add(verordnung.versichertenKasse);
                        //ERROR wenn Daten fehlen
                    }
                }
                catch
                {
                    // Any exception while collecting IKs, such as a missing prescription list,
                    // ends the run here before any group is billed.
                    MessageBox.Show("Die Rechnung konnte nicht erstellt werden. \nIn der importierten XML Datei fehlen Werte.", "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
                

                //Fuellung der DataObjects mit den Verordnungen....
                foreach (string kassenIK in kassenIKs)
                {
                    DtaDataObject dataObject_kk = new DtaDataObject();

                    foreach (DtaDataObject.Verordnungen patient in mData.verordnungList)
                    {
                        // Every prescription is compared with every IK, so each group gets exactly
                        // the prescriptions of its insurer in their original order.
                        if (patient.versichertenKasse.Equals(kassenIK))
                        {
                            dataObject_kk.verordnungList.Add(patient);
                        }

                        //Uebernehmen der Annahmestelle
                        if (patient.annahmeStelle != null && patient.versichertenKasse.Equals(kassenIK))
                        {
                            // The first non-null annahmeStelle of the group is taken. A later one
                            // replaces it only while the current value is at most four characters
                            // long, so a full IK, once set, stays.
                            if (dataObject_kk.ik_Annahme == null)
                            {
                                dataObject_kk.ik_Annahme = patient.annahmeStelle;
                            }
                            else if (dataObject_kk.ik_Annahme.Length <= 4)
                            {
                                dataObject_kk.ik_Annahme = patient.annahmeStelle;
                            }
                        }
                    }


                    //AbrechnungsstellenInfos
                    dataObject_kk.bezirk = mData.bezirk;
                    dataObject_kk.bundesland = mData.bundesland;
                    dataObject_kk.ik = mData.ik;
                    // The group's IK becomes ik_EM, which later selects the folders, the running
                    // number key and the FKT recipient.
                    dataObject_kk.ik_EM = kassenIK;
                    dataObject_kk.name1_AbrechnungStelle = mData.name1_AbrechnungStelle;
                    dataObject_kk.name2_AbrechnungStelle = mData.name2_AbrechnungStelle;
                    dataObject_kk.name3_AbrechnungStelle = mData.name3_AbrechnungStelle;
                    dataObject_kk.name4_AbrechnungStelle = mData.name4_AbrechnungStelle;

                    // Provider details are copied one by one. Fields not listed here are left at
                    // the new object's defaults.
                    dataObject_kk.name1_Leistungserbringer = mData.name1_Leistungserbringer;
                    dataObject_kk.address_Leistungserbringer = mData.address_Leistungserbringer;
                    dataObject_kk.zip_Leistungserbringer = mData.zip_Leistungserbringer;
                    dataObject_kk.city_Leistungserbringer = mData.city_Leistungserbringer;
                    dataObject_kk.phone_Leistungserbringer = mData.phone_Leistungserbringer;
                    dataObject_kk.fax_Leistungserbringer = mData.fax_Leistungserbringer;
                    dataObject_kk.email_Leistungserbringer = mData.email_Leistungserbringer;
                    dataObject_kk.name2_Leistungserbringer = mData.name2_Leistungserbringer;

                    dataObject_kk.rechnungsdatum = mData.rechnungsdatum;
                    dataObject_kk.steuernummer = mData.steuernummer;
                    dataObject_kk.ustBefreiung = mData.ustBefreiung;

                    dataList.Add(dataObject_kk);
                }


                //Jedes DataObject verschicken.
                foreach (DtaDataObject dataObject in dataList)
                {
                    // Read before createBill, which stores the advanced value only after
                    // validation succeeds.
                    NumberBill laufendenummer = GetLaufendeNummer(dataObject);

                    // A NotValidValueException in any group jumps to the catch below. Groups
                    // already billed keep their written files, and later groups are not billed.
                    if (!createBill(dataObject, false, laufendenummer))
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (NotValidValueException ex)
            {
                // Validation messages are both written to a log file and shown in a scrollable
                // dialog.
                string errorMSG = "Die Rechnung konnte nicht erstellt werden." + Environment.NewLine
                    + "In der importierten XML Datei gibt es folgende Fehler:" + Environment.NewLine + Environment.NewLine + ex.Message;
                writeErrorFile(errorMSG);

                ScrollMsgBox msgBox = new ScrollMsgBox(errorMSG);
                msgBox.Show();
                return false;
            }
            catch (Exception ex)
            {
                Log.Error(TAG, ex);
                // The dialog includes the exception source and stack trace.
                MessageBox.Show(" Exception : " + TAG + " : " + ex.Source + " ; " + ex.Message + "\n" + ex.StackTrace, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);

                return false;
            }
        }

        /// <summary>
        /// Builds the fixed-width order record for a payload and writes it to the send and archive
        /// folders. It creates those folders, which is why writeBill calls it before writing the
        /// payload, and returns the base file name. The field widths add up to 348, the length
        /// written in the third field, when transferNumber has three characters, both IKs fit in 15
        /// and ik has at least eight characters.
        /// </summary>
        public string createAuftragsdatei(string bill, DtaDataObject data, NumberBill laufendeNummer)
        {
            string nameAuftrag = "";
            StringBuilder auftrag = new StringBuilder();

            /* AUFTRAGSDATENSATZ */

            // Satzart Auftragssatz
            auftrag.Append("500000");

            // Version
            auftrag.Append("01");

            // Satzlaenge eines 302-Auftrags
            auftrag.Append("00000348");

            // Anzahl Datenträger
            auftrag.Append("000");

            // Nutzdaten-Typ 
            // ESOL0 - Leistungserbringer schickt Daten an Krankenkasse (Test)
            // TSOL0 - Leistungserbringer schickt Daten an Krankenkasse (Produktiv)
            if (testindikator == 2)//test
            {
                // Same test rule as the file prefix below: only 2 counts as test.
                auftrag.Append("ESOL0");
            }
            else
            {
                auftrag.Append("TSOL0");
            }

            // Dateinummer
            auftrag.Append(laufendeNummer.transferNumber);

            // Reserve
            auftrag.Append("     ");

            // IK-Empfänger
            auftrag.Append(data.ik.PadRight(15, ' '));

            // IK-Versender
            auftrag.Append(data.ik.PadRight(15, ' '));

            // IK-Abrechnungsempfaenger
            string ikEm = "";
            // Same fallback as in createBill: a missing or empty ik_Annahme uses the insurer IK.
            if (data.ik_Annahme == null)
            {
                ikEm = data.ik_EM.PadRight(15, ' ');
            }
            else if (data.ik_Annahme.Length < 1)
            {
                ikEm = data.ik_EM.PadRight(15, ' ');
            }
            else
            {
                ikEm = data.ik_Annahme.PadRight(15, ' ');
            }

            // Ziel => Empfang
            auftrag.Append(ikEm);
            // The same 15-character IK fills two consecutive fields.
            auftrag.Append(ikEm);

            // Verfahrenskennung
            auftrag.Append("000000");

            // Kundennummer Empfänger
            auftrag.Append("000000");

            // Nutzdaten-Dateinamen -> muss eindeutig sein
            string ik = data.ik ?? "";
            DateTime now = DateTime.Now;
            // Same derivation as the UNB sender name. Here an ik shorter than eight characters
            // throws and is not caught, so the error reaches the general catch in splitDataObject.
            nameAuftrag = "SL" + ik.Substring(2, 6) + "S" + now.ToString("MM");
            auftrag.Append(nameAuftrag);

            // Zeitstempel Erstellung JETZT
            auftrag.Append(now.ToString("yyyyMMddHHmmss"));

            // Dokumentenblock AusfüllanZahl Anlagen
            string count_doc = "0";

            // Fourteen zeros: no attachments, pages or PDF bytes are declared.
            auftrag.Append(count_doc.PadLeft(14, '0'));

            // Dokumentenblock Seitenzahlen
            auftrag.Append(count_doc.PadLeft(14, '0'));

            // Dokumentenblock gesamte Byteanzahl von allen PDF-Dateien
            auftrag.Append(count_doc.PadLeft(14, '0'));

            // Reserve
            auftrag.Append("000000");

            // Verschlüsselungskennung
            auftrag.Append("0");

            // Nutzdaten-Block Anzahl Bytes (komprimiert und Textdateien)
            string strLength = bill.Length.ToString();
            // bill.Length counts characters, including each newline. It matches the payload's byte
            // count only because every character is written as one byte.
            Log.Info("SIZE", "size " + bill.Length);
            // The same 12-digit length fills both the compressed and the uncompressed size fields.
            auftrag.Append(strLength.PadLeft(12, '0'));

            // Nutzdaten-Block Anzahl Bytes (unkomprimierte und Textdateien)
            auftrag.Append(strLength.PadLeft(12, '0'));

            // Nutzdaten-Block Komprimierungskennzeichen
            auftrag.Append("I8");

            // Nutzdaten-Block Verschlüsselungsverfahren Schlüssel
            auftrag.Append("00");

            // Nutzdaten-Block Komprimierungsart Name des Nutzdaten-Typs
            auftrag.Append("03");

            // Version des verwendeten Satzbeschreibung
            auftrag.Append("03");

            // Reserve
            auftrag.Append("   ");

            // Reserve
            auftrag.Append("00000");

            // Reserve
            auftrag.Append("00000000");

            // Reserve
            auftrag.Append(" ");

            // Reserve
            auftrag.Append("00");

            // Reserve
            auftrag.Append("0");

            // Reserve
            auftrag.Append("0000000000");

            // Reserve
            auftrag.Append("000000");

            // Anwenderkennung
            string appKennung = " ";
            // A single space padded to 28 characters yields 28 spaces.
            auftrag.Append(appKennung.PadLeft(28));

            // Reserve
            string reserve = "0";
            // Seventy-four zeros close the record at 348 characters.
            auftrag.Append(reserve.PadLeft(74, '0'));

            string path = "";
            string savePath = AppSettings.Get(AppSettings.DTA_SAVE_DIR, string.Empty);

            // Folder rule shared with writeBill: the Annahmestelle folder when one is set,
            // otherwise the insurer folder.
            if (data.ik_Annahme == null)
            {
                path = savePath + "\\Versand\\" + data.ik_EM + "\\";
            }
            else if (data.ik_Annahme.Length < 1)
            {
                path = savePath + "\\Versand\\" + data.ik_EM + "\\";
            }
            else
            {
                path = savePath + "\\Versand\\" + data.ik_Annahme + "\\";
            }

            string savePathArchive = savePath + "\\" + data.ik_EM + "\\";

            // Both folders are created here. writeBill and CreateUrbelege later write into them
            // without checking.
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            if (!Directory.Exists(savePathArchive))
            {
                Directory.CreateDirectory(savePathArchive);
            }

            // Wenn Testdaten verschickt werden, muss der Auftragsdatensatz
            // mit ESOL0 geschrieben werden.

            if (testindikator == 2)
            {
                //ESOL0
                string pathE = path + "ESOL0" + laufendeNummer.transferNumber + ".AUF";
                // The record goes to both folders under the same name. The name without .AUF is
                // returned for the payload and cover-sheet files.
                string savePathE = savePathArchive + "ESOL0" + laufendeNummer.transferNumber + ".AUF";

                File.WriteAllText(pathE, auftrag.ToString());
                File.WriteAllText(savePathE, auftrag.ToString());
                return "ESOL0" + laufendeNummer.transferNumber;
            }
            else
            {
                // TSOL0
                string pathT = path + "TSOL0" +  laufendeNummer.transferNumber + ".AUF";
                string savePathT = savePathArchive + "TSOL0" + laufendeNummer.transferNumber + ".AUF";

                // Written with WriteAllText's default encoding, unlike the payload. The record
                // itself is built only from the values appended above.
                File.WriteAllText(pathT, auftrag.ToString());
                File.WriteAllText(savePathT, auftrag.ToString());
                return "TSOL0" + laufendeNummer.transferNumber;
            }

        }


        /** laufende Nummer **/
        public NumberBill GetLaufendeNummer(DtaDataObject data)
        {
            // Same key as the save in createBill, so numbering is separate for each insurer IK.
            string running_number_name = data.ik_EM;
            int number = 0;
            Running running = Running.Get(running_number_name);
            if (running != null)
            {
                number = running.CurrentNumber;
            }

            // An unknown IK yields 1, and a stored 999 wraps to 0. A number of 7 gives
            // runningNumber 7, which UNB pads to 00007, and transferNumber 007.
            number = (number + 1) % 1000;

            return new NumberBill { runningNumber = number.ToString(), transferNumber = number.ToString().PadLeft(3, '0') };
        }

        /** Exceptions **/
        private void _CheckNullValue(string value, string msg)
        {
            // Null and empty values are reported with different messages, both as
            // NotValidValueException.
            if (value == null)
            {
                throw new NotValidValueException("is null : " + msg);
            }
            if (value.Length < 1)
            {
                throw new NotValidValueException("size is < 1 : " + msg);
            }
        }


        private void writeErrorFile(string errorMSG)
        {
            DateTime now = DateTime.Now;

            // The name has minute resolution. A second error within the same minute overwrites the
            // first file.
            string logTime = now.ToString("dd-MM-yyyy") + "_" + now.ToString("HHmm");
            string fileName = "Log_DTA_" + logTime + ".txt";
            string path = AppSettings.Get(AppSettings.DTA_SAVE_DIR, string.Empty) + "\\" + fileName;
            Log.Verbose(TAG, "PATH:  " + path);
            System.IO.File.WriteAllText(path, errorMSG);
        }


        /// <summary>
        /// Writes the cover sheet for the original receipts twice, as plain text and as a PDF, both
        /// into the archive folder under the insurer IK, named after the order file base name. The
        /// text lists every position. The PDF has a header table, a summary table and one row per
        /// prescription. Dates shown come from ParseBelegDate, so unparsable ones appear empty.
        /// </summary>
        private void CreateUrbelege(DtaDataObject data, string fileName, NumberBill laufendenummer, string nameVersicherung, decimal gesamtsumme)
        {
            StringBuilder sb = new StringBuilder();

            string savePath = AppSettings.Get(AppSettings.DTA_SAVE_DIR, string.Empty);
            string path = savePath + "\\" + data.ik_EM + "\\" + fileName + "_Begleitzettel_Urbeleg.txt";

            sb.Append("Begleitzettel für Urbelege" + Environment.NewLine + Environment.NewLine);
            sb.Append("IK der Krankenkasse:                        " + data.ik_EM + Environment.NewLine);
            sb.Append("Name der Krankenkasse:                      " + nameVersicherung + Environment.NewLine);

            // Only a null Annahmestelle is left out. An empty one prints the label with no value.
            if (data.ik_Annahme != null)
            {
                sb.Append("IK der Annahmestelle:                       " + data.ik_Annahme + Environment.NewLine);
            }

            sb.Append("Name und Anschrift des Leistungserbringers: " + data.name1_Leistungserbringer + Environment.NewLine);
            sb.Append("IK des Leistungserbringers:                 " + data.ik + Environment.NewLine);

            string betriebsstaettennummer = "";
            // The first prescription with a non-null site number supplies it. With none, the line
            // stays blank.
            foreach (var verordnung in data.verordnungList)
            {
                if (verordnung.betriebsstaettennummer != null)
                {
                    betriebsstaettennummer = verordnung.betriebsstaettennummer;
                    break;
                }
            }
            sb.Append("Betriebstättennummer:                       " + betriebsstaettennummer + Environment.NewLine);
            // The same fixed number is written into every ZSP segment.
            sb.Append("Artznummer:                                 333333300" + Environment.NewLine); //always 333333300
            sb.Append(Environment.NewLine);

            foreach (var verordnung in data.verordnungList)
            {
                sb.Append("--------------------------------------------" + Environment.NewLine);
                sb.Append(Environment.NewLine);

               
                sb.Append("Name, Vorname:                   " + verordnung.nachname + ", " + verordnung.vorname + Environment.NewLine);
                // The dates are normalized to dd.MM.yyyy. Input in an unrecognized format prints
                // as an empty value.
                sb.Append("Geburtsdatum:                    " + ParseBelegDate(verordnung.geburtsdatum) + Environment.NewLine);
                sb.Append("Straße:                          " + verordnung.strasseNr + Environment.NewLine);
                sb.Append("Wohnort:                         " + verordnung.plz + " " + verordnung.wohnort + Environment.NewLine);
                sb.Append("Länderkennzeichen:               " + verordnung.laenderkennzeichen + Environment.NewLine);
                sb.Append(Environment.NewLine);
                sb.Append("Versichertennummer:              " + verordnung.versichertenNummer + Environment.NewLine);
                sb.Append("Versichertenstatus:              " + verordnung.versichertenStatus + Environment.NewLine);
                sb.Append(Environment.NewLine);
                sb.Append("Tag der Verordnung der Leistung: " + ParseBelegDate(verordnung.createdDate) + Environment.NewLine);
                sb.Append("Beginn der Verordnung:           " + ParseBelegDate(verordnung.startDate) + Environment.NewLine);
                sb.Append("Ende der Verordnung:             " + ParseBelegDate(verordnung.endDate) + Environment.NewLine);
                sb.Append(Environment.NewLine);
                sb.Append("Genehmigungskennzeichen:         " + verordnung.approved_nr + Environment.NewLine);
                sb.Append("Datum der Genehmigung:           " + ParseBelegDate(verordnung.approved_date) + Environment.NewLine);
                sb.Append("Beginn der Leistungserbringung:  " + ParseBelegDate(verordnung.beginnLeistung) + Environment.NewLine);
                sb.Append(Environment.NewLine);
                sb.Append("Interne Rechnungsnummer:         " + verordnung.verordnungsISPCRechnungsnummer + Environment.NewLine);
                sb.Append(Environment.NewLine);
 
 
 
                foreach (var leistung in verordnung.leistungenList)
                {
                    foreach (var pos in leistung.positionenList)
                    {
                        sb.Append("--- Leistung ---" + Environment.NewLine);
                        sb.Append(Environment.NewLine);
                        // The group key is shown as the billing code and tariff mark joined by a
                        // space.
                        sb.Append("Gruppenschlüssel:    " + pos.abrechnungscode + " " + pos.tarifkennzeichen + Environment.NewLine);
                        sb.Append("Abrechnungscode:     " + pos.abrechnungscode + Environment.NewLine);
                        sb.Append("Tarifkennzeichen:    " + pos.tarifkennzeichen + Environment.NewLine);
                        sb.Append("Positionsnummer:     " + pos.positionsnummer + Environment.NewLine);
                        
                        // Menge
                        string anzahl = string.Empty;
                        // A formatting failure leaves the quantity empty instead of aborting the
                        // cover sheet.
                        try
                        {
                            anzahl = string.Format("{0:f}", pos.anzahl);
                            anzahl = anzahl.Replace(".", ",");
                        }
                        catch
                        {
                            //just do nothing...
                        }
                        sb.Append("Menge:               " + anzahl + Environment.NewLine);

                        string betrag = "";
                        try
                        {
                            // Same two-decimal, comma formatting as the GES amounts. On failure
                            // the amount stays empty and only the euro sign is printed.
                            betrag = string.Format("{0:f}", pos.einzelbetrag);
                            betrag = betrag.Replace(".", ",");
                        }
                        catch
                        {
                            //just do nothing..
                        }

                        sb.Append("Datum:               " + ParseBelegDate(pos.datum) + Environment.NewLine);
                        // FormatTime turns the stored HHMM value into HH:MM.
                        sb.Append("Beginn:              " + FormatTime(pos.uhrzeit.ToString()) + Environment.NewLine);
                        sb.Append("Ende:                " + FormatTime(pos.uhrzeitBis.ToString()) + Environment.NewLine);
                        sb.Append("Einzelbetrag:        " + betrag + "€" + Environment.NewLine);
                        sb.Append(Environment.NewLine);
                    }
                } 
            }
            sb.Append("--------------------------------------------"+Environment.NewLine);
            sb.Append(Environment.NewLine);
            string strGlobalInvoiceNumber  = laufendenummer.GlobalInvoiceNumber;
            sb.Append("Rechnungsnummer der Gesamtrechnung: " + strGlobalInvoiceNumber + Environment.NewLine);
            sb.Append("Rechnungsdatum der Gesamtrechnung:  " + DateTime.Now.ToString("dd.MM.yyyy") + Environment.NewLine);
            // The total uses the plain decimal ToString of the current culture, without the
            // two-decimal format used in GES.
            sb.Append("Gesamtsumme der Rechnung:           " + gesamtsumme.ToString() + "€" + Environment.NewLine);

            Log.Info(TAG, sb.ToString());
            // The text file is written before the PDF is built, so it exists even if PDF rendering
            // throws.
            System.IO.File.WriteAllText(path, sb.ToString());

            // PDF-Erstellen:

            AnnahmestelleChecker annahmestelleChecker = new AnnahmestelleChecker(data.ik_Annahme, data.ik_EM);

            // Create a new MigraDoc document
            Document document = new Document();
            document.Info.Title = "Begleitzettel für Urbelege";

            Section section = document.AddSection();
            section.Headers.Primary.AddParagraph(fileName + "_Begleitzettel_Urbeleg");

            // Kopfdatenbereich
            var table = section.AddTable();
            // The left column's right padding separates the title from the provider block.
            table.AddColumn("10cm").RightPadding = "2cm";
            table.AddColumn("6cm");

            var tableRow = table.AddRow();
            tableRow.Height = "4cm";
            tableRow.HeightRule = RowHeightRule.AtLeast;

            var cell = tableRow.Cells[0];
            cell.AddParagraph("Begleitzettel für Urbelege zur Abrechnung nach § 301a/§302 SGB V");
            cell.Format.Font.Name = "Arial";
            cell.Format.Font.Size = 12;
            cell.Format.Font.Bold = true;

            Paragraph paragraphRight = tableRow.Cells[1].AddParagraph();

            // Null or empty parts are dropped, including the zip/city line when both are missing.
            // Each remaining part becomes one line.
            List<string> lines = new List<string>{
                data.name1_Leistungserbringer,
                data.address_Leistungserbringer,
                string.Join(" ", new List<string>{ data.zip_Leistungserbringer, data.city_Leistungserbringer }.Where(x => !String.IsNullOrEmpty(x)).ToArray()),
                !String.IsNullOrEmpty(data.phone_Leistungserbringer) ? "Tel. " + data.phone_Leistungserbringer : "",
                !String.IsNullOrEmpty(data.fax_Leistungserbringer) ? "Fax " + data.fax_Leistungserbringer : "",
                !String.IsNullOrEmpty(data.email_Leistungserbringer) ? "Email " + data.email_Leistungserbringer : "",
            }.Where(x => !String.IsNullOrEmpty(x)).ToList();

            paragraphRight.AddText(string.Join(Environment.NewLine, lines));

            var kasseRow = table.AddRow();
            kasseRow.Height = "4cm";
            kasseRow.HeightRule = RowHeightRule.AtLeast;

            var kasseCell = kasseRow.Cells[0];
            // Spans both columns, so the insurer name uses the full table width.
            kasseCell.MergeRight = 1;

            Paragraph kasseParagraph = kasseCell.AddParagraph();
            kasseParagraph.AddText(nameVersicherung);

            // Kurzinfo
            table = section.AddTable();      
            table.AddColumn("8cm");
            table.AddColumn("8cm");

            tableRow = table.AddRow();
            tableRow.Cells[0].AddParagraph("IK der Krankenkasse:");
            tableRow.Cells[1].AddParagraph(data.ik_EM);

            tableRow = table.AddRow();
            tableRow.Cells[0].AddParagraph("Name der Krankenkasse:");
            tableRow.Cells[1].AddParagraph(nameVersicherung);

            // Check Annahmestelle
            Annahmestelle annahmeStelle = annahmestelleChecker.AnnahmeLocal;

            tableRow = table.AddRow();
            tableRow.Cells[0].AddParagraph("IK der Annahmestelle:");
            tableRow.Cells[1].AddParagraph(annahmeStelle != null ? annahmeStelle.IK : "");

            tableRow = table.AddRow();
            tableRow.Cells[0].AddParagraph("Name der Annahmestelle:");
            tableRow.Cells[1].AddParagraph(annahmeStelle != null ? annahmeStelle.Name : "");

            tableRow = table.AddRow();
            tableRow.Cells[0].AddParagraph("IK Rechnungssteller:");
            tableRow.Cells[1].AddParagraph(data.ik);

            tableRow = table.AddRow();
            tableRow.Cells[0].AddParagraph("Name des Rechnungsstellers:");
            tableRow.Cells[1].AddParagraph(data.name1_Leistungserbringer);

            tableRow = table.AddRow();
            tableRow.Cells[0].AddParagraph("Rechnungsnummer der Gesamtrechnung:");
            tableRow.Cells[1].AddParagraph(strGlobalInvoiceNumber);

            tableRow = table.AddRow();
            tableRow.Cells[0].AddParagraph("Rechnungsdatum der Gesamtrechnung:");
            tableRow.Cells[1].AddParagraph(DateTime.Now.ToString("dd.MM.yyyy"));


            tableRow = table.AddRow();
            tableRow.Cells[0].AddParagraph("Gesamtsumme der Rechnung:");
            tableRow.Cells[1].AddParagraph(gesamtsumme.ToString()+"€");

            // Adds spacing under every row of the summary table only.
            foreach (Row row in table.Rows)
            {
                row.BottomPadding = "0.2cm";
            }

            // Hauptbereich
            table = section.AddTable();
            table.Borders.Width = 0.25;
            table.Borders.Left.Width = 0.5;
            table.Borders.Right.Width = 0.5;

            table.AddColumn("8cm");
            table.AddColumn("4cm");
            // The amount column is right-aligned so the euro values line up.
            table.AddColumn("3cm").Format.Alignment = ParagraphAlignment.Right;

            tableRow = table.AddRow();
            tableRow.Cells[0].AddParagraph("Patient");
            tableRow.Cells[1].AddParagraph("Belegnummer");
            tableRow.Cells[2].AddParagraph("Anzahl");
            tableRow.Format.Font.Bold = true;

            foreach (var verordnung in data.verordnungList)
            {
                tableRow = table.AddRow();
                tableRow.Cells[0].AddParagraph(verordnung.nachname + ", " + verordnung.vorname);
                tableRow.Cells[1].AddParagraph(verordnung.verordnungsISPCRechnungsnummer);
                // Each row shows the prescription's amount field, while the footer shows the bill
                // total.
                tableRow.Cells[2].AddParagraph(verordnung.amount.ToString()+"€");
            }

            tableRow = table.AddRow();
            tableRow.Cells[0].AddParagraph("Gesamtsumme");
            tableRow.Cells[0].Format.Font.Bold = true;
            // Merges the label across the first two columns, so the total sits under the amount
            // column.
            tableRow.Cells[0].MergeRight = 1;
            tableRow.Cells[0].Format.Alignment = ParagraphAlignment.Right;
            tableRow.Cells[2].AddParagraph(gesamtsumme.ToString()+"€");

            
            // The true argument makes the renderer embed fonts as Unicode, so the euro sign and
            // umlauts render.
            MigraDocCore.Rendering.PdfDocumentRenderer pdfRenderer = new MigraDocCore.Rendering.PdfDocumentRenderer(true) { Document = document };
            pdfRenderer.RenderDocument();

            // Path.Combine gives the same folder as the text file, which createAuftragsdatei has
            // already created.
            pdfRenderer.PdfDocument.Save(Path.Combine(savePath, data.ik_EM, fileName + "_Begleitzettel_Urbeleg.pdf"));
        }

        private string FormatTime(string time)
        {
            // Short values are zero-padded first: 930 becomes 0930 and then 09:30. An empty value
            // yields 00:00. Characters beyond the fourth are ignored.
            time = time.PadLeft(4, '0');
            var first = time.Substring(0, 2);
            var second = time.Substring(2, 2);
            return first + ":" + second;
        }

        private string ParseBelegDate(string date)
        {
            // Tries dd.MM.yyyy, then yyyyMMdd, then ddMMyyyy, and returns the first success as
            // dd.MM.yyyy. An eight-digit value is read as yyyyMMdd whenever that parse succeeds,
            // so ddMMyyyy is reached only when it fails. A null or unmatched value returns an
            // empty string.
            bool isParsing = false;
            string myDate = "";
            try
            {
                DateTime dt = DateTime.ParseExact(date, "dd.MM.yyyy", null);
                myDate = dt.ToString("dd.MM.yyyy");
            } 
            catch
            {
                isParsing = true;
            }
            if (isParsing)
            {
                try
                {
                    DateTime dt = DateTime.ParseExact(date, "yyyyMMdd", null);
                    myDate = dt.ToString("dd.MM.yyyy");
                    isParsing = false;
                } catch
                {
                    isParsing = true;
                }
            }

            if (isParsing) { //fallback
                try
                {
                    DateTime dt = DateTime.ParseExact(date, "ddMMyyyy", null);
                    myDate = dt.ToString("dd.MM.yyyy");
                    isParsing = false;
                }
                catch
                {
                    isParsing = true;
                }
            }

            // Stays empty unless one of the three parses succeeded.
            return myDate;
        }

        

        #endregion
    }
}
