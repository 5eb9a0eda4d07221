/*
 * Defines an in-memory tree of record data: a single General header object, plus a list of
 * patients. Each patient carries personal details, an optional medical record, invoices and
 * treatment entries. The only behaviour is construction: constructors and field initializers
 * create empty child objects and lists, and nothing is parsed, validated or computed. Every scalar
 * value is a string, so callers decide how text is read and written. Apart from medicalRecord,
 * every child object and list exists as soon as its owner is constructed, so a new tree can be
 * walked without null checks on those members.
 */
using System;
using System.Collections.Generic;

namespace mivovel
{
    /// <summary>
    /// Root of the tree, and the outer scope for every nested type below. Those types are
    /// referenced from outside as BdtData.Patient, BdtData.Invoice.Diagnosis and so on.
    /// </summary>
    public class BdtData
    {
        /// <summary>
        /// typeof(BdtData).Name yields the simple class name "BdtData", without the namespace,
        /// evaluated once when the type is initialized.
        /// </summary>
        private static String TAG = typeof(BdtData).Name;

        /// <summary>
        /// Only one General exists per BdtData, in contrast to the many patients. Because the field
        /// is public and settable, a caller can replace it or set it to null after construction.
        /// </summary>
        public General general;
        /// <summary>
        /// Starts empty. Patients are added in whatever order a caller appends them, and duplicates
        /// are not rejected.
        /// </summary>
        public List<Patient> patientList;

        /// <summary>
        /// Creates the header and an empty patient list, so neither root member is null right after
        /// construction.
        /// </summary>
        public BdtData()
        {
            general = new General();
            patientList = new List<Patient>();
        }

        /// <summary>
        /// Groups everything for one patient. Personal details and the three lists are created
        /// eagerly, but the medical record is not.
        /// </summary>
        public class Patient
        {
            public PersonPatient personPatient = new PersonPatient();
            /// <summary>
            /// Unlike its siblings this has no initializer, so it stays null until a caller assigns
            /// a MedicalRecord. Code reading it must check for null.
            /// </summary>
            public MedicalRecord medicalRecord { get; set; }
            /// <summary>
            /// A patient may have zero, one or many invoices, and the same holds for the treatment
            /// entries below. The list order is the order in which entries were added.
            /// </summary>
            public List<Invoice> invoiceList = new List<Invoice>();
            public List<TreatmentData> treatmentDataList = new List<TreatmentData>();
        }

        /// <summary>
        /// One invoice pairs a single Billing block with lists of services and diagnoses. The
        /// string type is not checked against any fixed set of values.
        /// </summary>
        public class Invoice
        {
            public string type { get; set; }
            /// <summary>
            /// Each new Invoice gets its own Billing instance, so billing details are never shared
            /// between two invoices unless a caller assigns the same object to both.
            /// </summary>
            public Billing billing = new Billing();
            public List<MedicalServices> medicalServiceList = new List<MedicalServices>();
            /// <summary>
            /// This holds structured Diagnosis objects, while Billing.diagList holds plain strings.
            /// Nothing here links or synchronises the two lists.
            /// </summary>
            public List<Diagnosis> diagnose = new List<Diagnosis>();

            /// <summary>
            /// Name, code and the secured marker are all free text. An empty or missing value is
            /// stored as is, not rejected.
            /// </summary>
            public class Diagnosis
            {
                public string nameDiagnosis { get; set; }
                public string icd { get; set; }
                public string secured { get; set; }
            }
        }

        /// <summary>
        /// Header data that applies to the whole tree rather than to one patient, including sender,
        /// software and practice details plus lists of doctors and free categories.
        /// </summary>
        public class General
        {
            public string kbvNumber { get; set; }
            public string softwareResponsible { get; set; }
            public string softwareName { get; set; }
            public string hardwareName { get; set; }
            public string doctorNumberSender { get; set; }
            public string establishmentNo { get; set; }
            public string longLivingDoctorNumber { get; set; }
            public string practiceTyp { get; set; }
            public string practiceStreet { get; set; }
            public string practiceZipCity { get; set; }
            public string doctorIndicator { get; set; }
            public string practicePhoneNumber { get; set; }
            public string practiceFaxNumber { get; set; }
            public string practiceModemNumber { get; set; }
            /// <summary>
            /// Doctors are kept in insertion order, each with a name and a verbal group string.
            /// </summary>
            public List<Doctor> doctorList = new List<Doctor>();
            /// <summary>
            /// General.FreeCat is a distinct type from MedicalRecord.FreeCat even though both have
            /// the same shape. An instance of one cannot be added to the other's list without
            /// copying it.
            /// </summary>
            public List<FreeCat> freeCatList = new List<FreeCat>();

            public class Doctor
            {
                public string name { get; set; }
                public string groupVerbal { get; set; }
            }

            public class FreeCat
            {
                public string name { get; set; }
                /// <summary>
                /// One named category can hold several text lines. The list keeps their order and
                /// allows empty strings.
                /// </summary>
                public List<string> textList = new List<string>();
            }
        }

        /// <summary>
        /// Personal and insurance fields for one patient, all stored as text. Dates, postal codes
        /// and measurements are not checked for format.
        /// </summary>
        public class PersonPatient
        {
            public string patientNumber { get; set; }
            public string nameAffix { get; set; }
            public string lastName { get; set; }
            public string firstName { get; set; }
            public string birthDay { get; set; }
            public string patientTitle { get; set; }
            public string insuranceNo { get; set; }
            public string zip { get; set; }
            public string city { get; set; }
            public string street { get; set; }
            public string streetNumber { get; set; }
            public string insuranceStatus { get; set; }
            public string sex { get; set; }
            /// <summary>
            /// The "main"-prefixed fields form a parallel group beside the unprefixed name,
            /// birthday, address and sex fields. The class keeps both groups independent, and
            /// filling one never fills the other.
            /// </summary>
            public string mainLastName { get; set; }
            public string mainFirstName { get; set; }
            public string mainBirthDay { get; set; }
            public string mainZip { get; set; }
            public string mainCity { get; set; }
            public string mainStreet { get; set; }
            public string phoneNumber { get; set; }
            public string mainSex { get; set; }
            public string employer { get; set; }
            public string accidentInsuranceId { get; set; }
            /// <summary>
            /// Height and weight are strings, so a value like "175" and one like "1,75" are both
            /// accepted unchanged. Any unit or number handling has to happen in the code that reads
            /// them.
            /// </summary>
            public string height { get; set; }
            public string weight { get; set; }
            public string vkNumber { get; set; }
            public string ik { get; set; }
            public string insuredStatus { get; set; }
            public string eastWestStatus { get; set; }
        }

        /// <summary>
        /// A large flat set of invoice-level text fields and text-line lists. Each string holds one
        /// value, while each List&lt;string&gt; holds a multi-line or repeated value in the order
        /// it was added.
        /// </summary>
        public class Billing
        {
            public string quarter { get; set; }
            public string issueDate { get; set; }
            public string validityDate { get; set; }
            public string office { get; set; }
            public string subSponserGroup { get; set; }
            public string billingCategory { get; set; }
            public string lastInputDate { get; set; }
            public string lastDayValidity { get; set; }
            public string rulesRelatingToFees { get; set; }
            public string billingArea { get; set; }
            public string sufferingCause { get; set; }
            public string presumedBirthday { get; set; }
            public string billSubGroup { get; set; }


            /// <summary>
            /// These checkbox members are strings rather than bool, so "checked" has no built-in
            /// meaning here. A reader must interpret whatever text was stored, including null when
            /// nothing was set.
            /// </summary>
            public string checkboxLSR { get; set; }
            public string checkboxTWI { get; set; }
            public string checkboxABO_RH { get; set; }
            public string checkboxAK { get; set; }

            public string transferFormDoctorNumber { get; set; }
            public string transferFromSection { get; set; }
            public string furtherTreatingDoctor { get; set; }
            public string legalDeductionsStationaryTreatment { get; set; }
            public string stationaryTreatmentClass { get; set; }
            public string hospitalName { get; set; }
            public string hospitalization { get; set; }
            public string accidentDay { get; set; }
            public string accidentTime { get; set; }
            public string arrivalsDate { get; set; }
            public string arrivalsTime { get; set; }
            public string startWorking { get; set; }
            public string accidentPlace { get; set; }
            public string employment { get; set; }
            public string employedSince { get; set; }
            public string nationality { get; set; }
            public string company { get; set; }
            public string initialTreatment { get; set; }
            public string treatmentBy { get; set; }
            public string natureOfFirstTreatment { get; set; }
            public string influenceOfAlcohol { get; set; }
            public string bloodCollection { get; set; }
            public string misgivingsDetails { get; set; }
            public string misgivingsAgainstAccident { get; set; }
            public string fitForWork { get; set; }
            public string incapacityCertificate { get; set; }
            public string requiredSpecialTreatment { get; set; }
            public string specialTreatmentBy { get; set; }
            public string billingType { get; set; }
            public string generalTreatmentBy { get; set; }
            /// <summary>
            /// This is a separate string from incapacityCertificate. Setting one does not affect
            /// the other.
            /// </summary>
            public string incapacityCertificateOver3Days { get; set; }
            public string billingNumber { get; set; }
            public string invoiceAddressee { get; set; }
            public string transferDoctor { get; set; }
            public string billingDate { get; set; }
            public string endSummary { get; set; }
            public string abdingungDeclaration { get; set; }
            public string subAccount { get; set; }
            public string attachment { get; set; }

            /// <summary>
            /// Every list from here on starts empty and is a public field. A caller can therefore
            /// clear or replace it, and replacing it with null would break code that relies on the
            /// eager initialization.
            /// </summary>
            public List<string> diagList = new List<string>();

            public List<string> explanatoryTextTransfer = new List<string>();
            public List<string> stationaryTreatmentPeriods = new List<string>();
            public List<string> courseOfAccident = new List<string>();
            public List<string> behaviorOfinjured = new List<string>();
            public List<string> signsInfluenceOfAlcohol = new List<string>();
            public List<string> result = new List<string>();
            public List<string> xrayResult = new List<string>();
            public List<string> firstcareAccidentInsuranceConsultant = new List<string>();
            public List<string> pathologicalChangesRegardlessOfAccident = new List<string>();
            public List<string> misgivingsType = new List<string>();
            public List<string> misgivingsAgainstAccidentType = new List<string>();
            public List<string> fitForWorkFromDate = new List<string>();
            public List<string> addresseTreatedDoctor = new List<string>();
            public List<string> incapacityCertificateFrom = new List<string>();
            public List<string> incapacityCertificateLength = new List<string>();
            public List<string> endIncapacityCertificate = new List<string>();
            public List<string> inspectionDate = new List<string>();
            /// <summary>
            /// Header and footer lines are kept as separate ordered lists, so the order of
            /// insertion is the only ordering this class preserves.
            /// </summary>
            public List<string> headerList = new List<string>();
            public List<string> footerList = new List<string>();
        }

        /// <summary>
        /// Groups fee entries under one performance day. For example, three fees on the same day
        /// are one MedicalServices with three items in feesList, not three MedicalServices.
        /// </summary>
        public class MedicalServices
        {
            public string performanceDay { get; set; }
            public List<Fees> feesList = new List<Fees>();

            /// <summary>
            /// One billed item. All amounts, factors and counts are text, and the class enforces no
            /// relation between fees, factor, amount or pointValue.
            /// </summary>
            public class Fees
            {
                public string feesNumber { get; set; }
                public string typeOfExamination { get; set; }
                public string kilometer { get; set; }
                public string multiplier { get; set; }

                public string aboutTime { get; set; }
                public string orderDate { get; set; }
                public string dkm { get; set; }
                public string medicationReason { get; set; }
                public string materialCostsName { get; set; }
                public string materialCosts { get; set; }
                public string percent { get; set; }
                public string placeForHomeVisit { get; set; }
                public string zoneDuringVisits { get; set; }
                public string infoFeesNumber { get; set; }
                /// <summary>
                /// Because fees, factor and amount are strings, a value such as "2,30" or "2.30" is
                /// kept verbatim. Any arithmetic must parse it with the intended number format.
                /// </summary>
                public string fees { get; set; }
                public string factor { get; set; }
                public string amount { get; set; }
                public string totalPrivateBill { get; set; }
                public string pointValue { get; set; }
                public string honoraryTitle { get; set; }
                public string reportName { get; set; }

                /// <summary>
                /// The recipient, justification text and organ lists are per fee and start empty,
                /// so a fee with no justification simply has an empty list rather than null.
                /// </summary>
                public List<string> recipientOfLetter = new List<string>();
                public List<string> freeJustificationText = new List<string>();
                public List<string> organList = new List<string>();
            }
        }

        /// <summary>
        /// Patient history data. It is only present when a caller assigns it to
        /// Patient.medicalRecord, and its own lists are created eagerly once an instance exists.
        /// </summary>
        public class MedicalRecord
        {
            public string xrayNumber { get; set; }
            public string archivesNumber { get; set; }
            /// <summary>
            /// String and string are the same System.String type in C#, so this member behaves
            /// exactly like its neighbours.
            /// </summary>
            public String bgNumber { get; set; }
            public string patientSince { get; set; }
            public string dateLastInsuranceChange { get; set; }
            public string profession { get; set; }
            public string employer { get; set; }
            public string nationality { get; set; }
            public string motherTongue { get; set; }
            public string familyDoctorNumber { get; set; }
            public string distanceHomePractice { get; set; }
            public string recipeId { get; set; }
            public string numberOfBirth { get; set; }
            public string numberOfChildren { get; set; }
            public string numberOfPregnancies { get; set; }

            public List<string> phoneNumberList = new List<string>();
            public List<string> assignmentDoctorGroupPracticesList = new List<string>();

            /// <summary>
            /// Each LongDiagnoses entry ties one since value to several diagnosis lines. Two
            /// entries with the same since value are allowed and stay separate.
            /// </summary>
            public List<LongDiagnoses> longtermDiagnosesList = new List<LongDiagnoses>();

            public class LongDiagnoses
            {
                public string since { get; set; }
                public List<string> diagnosisList = new List<string>();
            }

            /// <summary>
            /// Same pattern as the long-term diagnoses: one since string per group and many drug
            /// lines under it.
            /// </summary>
            public List<LongDrugs> longtermDrugsList = new List<LongDrugs>();

            public class LongDrugs
            {
                public string since { get; set; }
                public List<string> drugList = new List<string>();
            }

            public List<string> riskFactorsList = new List<string>();
            public List<string> allergiesList = new List<string>();
            public List<string> accidentsList = new List<string>();
            public List<string> operationList = new List<string>();
            public List<string> anamneseList = new List<string>();
            public List<string> longtermTherapyList = new List<string>();
            public List<string> controlDateList = new List<string>();

            /// <summary>
            /// This list uses MedicalRecord.FreeCat, the nested type declared just below, not
            /// General.FreeCat.
            /// </summary>
            public List<FreeCat> freeCatList = new List<FreeCat>();

            public class FreeCat
            {
                public String name { get; set; }
                public List<String> textList = new List<String>();
            }
        }

        /// <summary>
        /// One treatment entry for a patient, with scalar letter and contact details and many
        /// ordered text lists. A patient can have several of these in treatmentDataList.
        /// </summary>
        public class TreatmentData
        {
            public string dayOfSaveData { get; set; }
            public string auTimeInterval { get; set; }
            public string hospitalization { get; set; }
            public string letterRecipientName { get; set; }
            public string salutation { get; set; }
            public string street { get; set; }
            public string zip { get; set; }
            public string city { get; set; }
            public string phoneNumber { get; set; }
            public string faxNumber { get; set; }
            public string docNumber { get; set; }

            public List<string> currentDiagnosisList = new List<string>();
            public List<string> mediOnRezepList = new List<string>();
            public List<string> notMediOnRezepList = new List<string>();
            public List<string> doctorsPatternList = new List<string>();
            public List<string> resultList = new List<string>();
            public List<string> foreignResultList = new List<string>();
            public List<string> laborResultList = new List<string>();
            public List<string> xrayResultList = new List<string>();
            public List<string> bloodPessureList = new List<string>();
            public List<string> symptomsList = new List<string>();
            public List<string> therapyList = new List<string>();
            public List<string> physicalTherapyList = new List<string>();
            public List<string> transferContentList = new List<string>();
            public List<string> auBecause = new List<string>();
            public List<string> hospitalizationBecause = new List<string>();

            /// <summary>
            /// CertificateOne and CertificateTwo have identical members but are different types.
            /// Their lists keep them apart, and an object of one kind cannot be stored in the
            /// other's list.
            /// </summary>
            public List<CertificateOne> certificateOneList = new List<CertificateOne>();

            public class CertificateOne
            {
                public string certificateName { get; set; }
                public List<string> certificateInfoList = new List<string>();
            }

            public List<CertificateTwo> certificateTwoList = new List<CertificateTwo>();

            public class CertificateTwo
            {
                public string certificateName { get; set; }
                public List<string> certificateInfoList = new List<string>();
            }

            public List<string> concludingSentence = new List<string>();
            public List<string> letterContent = new List<string>();

            /// <summary>
            /// Named comment groups, each with its own ordered text lines. Names are not required
            /// to be unique.
            /// </summary>
            public List<Comment> categoryComment = new List<Comment>();

            public class Comment
            {
                public string name { get; set; }
                public List<string> textList = new List<string>();
            }

            /// <summary>
            /// Result categories, each holding a list of individual measurements and a single
            /// signature string.
            /// </summary>
            public List<ResultCategory> resultCategoryList = new List<ResultCategory>();

            public class ResultCategory
            {
                public string resultCategory { get; set; }
                /// <summary>
                /// Despite the name, this is a plain ordered list of strings with no key lookup.
                /// Duplicates and order are kept exactly as added.
                /// </summary>
                public List<string> deviceCharacteristicsFieldMap = new List<string>();
                public List<Measurement> measurementList = new List<Measurement>();

                /// <summary>
                /// One test result row. Value, unit, limit indicator and the germ and resistance
                /// fields are all stored as text, so numeric comparison or range checks are left to
                /// the reader.
                /// </summary>
                public class Measurement
                {
                    public string testID { get; set; }
                    public string testName { get; set; }
                    public string testState { get; set; }
                    public string resultValue { get; set; }
                    public string unit { get; set; }
                    public string limitIndicator { get; set; }
                    public string sampleMaterialNumber { get; set; }
                    public string sampleMaterialName { get; set; }
                    public string matrialSpecification { get; set; }
                    public string inspectionDate { get; set; }
                    public string inspectionTime { get; set; }
                    /// <summary>
                    /// The capitalised String here is the same type as string, so there is no
                    /// behavioural difference from the other fields.
                    /// </summary>
                    public String germId { get; set; }
                    public string germName { get; set; }
                    public string germNumber { get; set; }
                    public string resistanceMethod { get; set; }
                    public string activeSubstanceId { get; set; }
                    public string activeSubstanceGenericName { get; set; }
                    public string breakpointValue { get; set; }
                    public string resistanceInterpretation { get; set; }
                    public string normalValueText { get; set; }
                    /// <summary>
                    /// The note, result-text and ending lists are per measurement and start empty.
                    /// A measurement without remarks therefore has empty lists, not null.
                    /// </summary>
                    public List<string> noteList = new List<string>();
                    public List<string> resultTextList = new List<string>();
                    public List<string> endingList = new List<string>();
                }

                /// <summary>
                /// Although declared after the nested Measurement class, signature belongs to
                /// ResultCategory. A category has one signature for all of its measurements.
                /// </summary>
                public string signature { get; set; }
            }
        }
    }
}
