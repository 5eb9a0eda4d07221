/*
 * Holds the data for one billing run as plain properties and fields, with no logic of its own. The
 * top level carries the provider, billing-office and recipient identifiers. Below it sits a tree
 * of lists: each Verordnungen holds insured-person data, diagnoses, SAPV approval data and a list
 * of Leistungen, and each Leistungen holds its Positionen. Every list starts out empty, so callers
 * can call Add straight away without a null check.
 */
using System;
using System.Collections.Generic;

namespace mivovel
{
    class DtaDataObject
    {
        /// <summary>
        /// Built with typeof rather than a literal, so it keeps matching the class name
        /// "DtaDataObject" if the type is renamed.
        /// </summary>
        private static String TAG = typeof(DtaDataObject).Name;

        //01 Abrechnungsdaten Beginn
        public String rechnungsdatum { get; set; }
        public String bundesland { get; set; }
        public String bezirk { get; set; }

        /// <summary>
        /// steuernummer and ustBefreiung are plain fields rather than auto-properties, so code that
        /// looks only at properties (for example through reflection) will not see them.
        /// </summary>
        public String steuernummer;
        public Boolean ustBefreiung;
        public String ik { get; set; }
        public String ik_EM { get; set; }
        public String ik_Annahme { get; set; }
        /// <summary>
        /// Starts as false, so a new object begins with this flag cleared until something sets it.
        /// </summary>
        public Boolean isWrongAnahmeStelle = false;

        //02,04 Name und Adresse Leistungserbringer
        public String name1_Leistungserbringer { get; set; }
        public String address_Leistungserbringer { get; set; }
        public String zip_Leistungserbringer { get; set; }
        public String city_Leistungserbringer { get; set; }
        public String phone_Leistungserbringer { get; set; }
        public String fax_Leistungserbringer { get; set; }
        public String email_Leistungserbringer { get; set; }

        public String name2_Leistungserbringer { get; set; }

        //06 bis 09 Name und Adresse der Abrechnungsststelle
        public String name1_AbrechnungStelle { get; set; }
        public String name2_AbrechnungStelle { get; set; }
        public String name3_AbrechnungStelle { get; set; }
        public String name4_AbrechnungStelle { get; set; }

        //03 Versichertendaten, Leistungen und Zuzahlungen
        //info: neue verordung
        public List<Verordnungen> verordnungList = new List<Verordnungen>();

        /// <summary>
        /// One prescription or case: the insured person, the issuing identifiers, diagnoses,
        /// approval data and the services billed for it.
        /// </summary>
        public class Verordnungen
        {
            //1 Versicherten daten
            public String versichertenNummer { get; set; }
            public String versichertenKasse { get; set; }
            public String annahmeStelle { get; set; }

            public String nachname { get; set; }
            public String vorname { get; set; }
            public String geburtsdatum { get; set; }

            public String versichertenStatus;
            public String strasseNr { get; set; }
            public String plz { get; set; }
            public String wohnort { get; set; }
            public String besondereVersorgungsform;

            /// <summary>
            /// Nullable, so a year or month that was never set stays null instead of being read as
            /// 0.
            /// </summary>
            public int? abrechnungsjahr { get; set; }
            public int? abrechnungsmonat { get; set; }

            //1 Einrichtungskennzeichen
            public String betriebsstaettennummer { get; set; }
            public String vertragsarztnummer { get; set; }
            public String verordnungsISPCRechnungsnummer { get; set; }
            public String verordnungsdatum { get; set; }

            //2 Leistungserbringer
            public String bertriebskasse { get; set; }
            public String nameVersicherung { get; set; }
            /// <summary>
            /// These defaults are not null: an empty string and "0". Code that reads them gets a
            /// value even when the fields were never assigned.
            /// </summary>
            public String laenderkennzeichen = "";
            public String belegnummer = "0";
            public String imgIK;

            //diangnsoe
            public List<Dia> diagnoseList = new List<Dia>();
            /// <summary>
            /// One diagnosis, pairing its key with its text.
            /// </summary>
            public class Dia
            {
                public String diagnoseschluessel { get; set; }
                public String diagnosetext { get; set; }
            }

            //besondere versorgungszeitraum
            public String beginnLeistung { get; set; }


            //für Sapv
            public String approved_date { get; set; }
            public String approved_nr { get; set; }
            public String startDate { get; set; }
            public String endDate { get; set; }
            public String createdDate { get; set; }
            public String genehmigungskennzeichen;
            public String genehmigungsdatum;

            //für die Leiseungsbeteiligen
            //info: neue Leistungen
            public List<Leistungen> leistungenList = new List<Leistungen>();

            //für zeilegesamt
            public decimal amount { get; set; }
            public Decimal? overallAmount { get; set; }

            /// <summary>
            /// One service group: its positions, plus co-payment, own-share and care-period values
            /// for the whole group.
            /// </summary>
            public class Leistungen
            {
                //für Filshilfsmittel 118
                public int? identifikationsnummer { get; set; }

                //4 Leistungsdaten
                //info: neue Postition
                public List<Positionen> positionenList = new List<Positionen>();
                /// <summary>
                /// One billed line. A new instance already has abrechnungscode "75",
                /// tarifkennzeichen "04100", positionsnummer "1" and anzahl 1, so any other value
                /// has to be written over these defaults.
                /// </summary>
                public class Positionen
                {
                    public String abrechnungscode = "75";
                    public String tarifkennzeichen = "04100";

                    public String positionsnummer = "1";
                    /// <summary>
                    /// Decimal rather than int, so fractional quantities such as 1.5 can be stored.
                    /// </summary>
                    public Decimal anzahl = 1;
                    public decimal einzelbetrag { get; set; }

                    //blanck Positionen
                    public String datum { get; set; }
                    /// <summary>
                    /// Nullable ints: a position with no time keeps null instead of 0, which would
                    /// look like midnight.
                    /// </summary>
                    public int? uhrzeit { get; set; }
                    public int? uhrzeitBis { get; set; }
                    public int? gefahreneKilometer;
                    public int? dauer;
                    public String versorgungszeitraumVon;
                    public String versorgungszeitraumBis;
                    public String text;

                    public String name { get; set; }
                    public String location { get; set; }

                    /// <summary>
                    /// Nullable, so a position with no VAT amount stays null.
                    /// </summary>
                    public Decimal? mwsBetrag;

                    /// <summary>
                    /// This zuzahlung belongs to the position. A separate zuzahlung field exists on
                    /// the enclosing Leistungen, and the two are independent values.
                    /// </summary>
                    public Decimal? zuzahlung;
                }

                //Zuzahlungdaten: (39 zeichen)
                //für Belegrechnung
                public decimal? zuzahlung;
                /// <summary>
                /// Nullable like zuzahlung, so no own share and a zero own share can be told apart.
                /// </summary>
                public decimal? eigenanteil;

                //pflege hilfsmittel Besondere Versorgungszeitraum (Längerlilfe) (210 Zeichen)
                public int? versorgungszeitraum;

                //behindertenfahrdienst
                public bool autoZuzahlung;
            }
        }
    }
}
