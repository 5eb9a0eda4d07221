/*
 * Reads an XML export whose root element is bdt into one BdtData object tree. The tree holds a
 * general section with practice details, doctors and free categories, then one Patient for each
 * patient element, with person data, a medical record, treatment entries and invoices. ParseXml
 * walks the document from the top with XPath queries and copies every leaf value through the two
 * ParseString helpers. Those helpers return trimmed text or an empty string, so no string field
 * set here is ever null. Repeated elements become list entries in document order. Any exception
 * that escapes the helpers is logged and the whole result is replaced by null, so a caller gets
 * either a fully built tree or nothing.
 */
using System;
using System.Xml;

namespace mivovel
{
    /// <summary>
    /// Turns one XML file into a BdtData tree. ParseXml is the only public entry point, and the two
    /// private ParseString overloads do every leaf read for it.
    /// </summary>
    class BdtParser
    {
        /// <summary>
        /// Tag passed to Log.Error when parsing fails. typeof(...).Name gives the bare class name
        /// without its namespace, here "BdtParser".
        /// </summary>
        private static string TAG = typeof(BdtParser).Name;

        /// <summary>
        /// There is nothing to set up: the class has no instance fields, so one instance can parse
        /// any number of files in turn and each call starts from scratch.
        /// </summary>
        public BdtParser()
        {

        }

        /// <summary>
        /// Builds the result strictly from the top down: first the general section, then each
        /// patient with its person data, medical record, treatment entries and invoices. Each
        /// object is filled completely before it is added to its parent list. The file path goes
        /// straight to XmlDocument.Load, so the whole file is read into memory before any field is
        /// copied. The return value is a complete BdtData tree, or null after any failure.
        /// </summary>
        public BdtData ParseXml(String inputFilePath)
        {

            // One try block covers the entire parse. A failure at any depth, such as a missing
            // file, malformed XML or an absent required container, throws away everything built so
            // far instead of returning a partial tree.
            try
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, Load does not fetch external DTDs or entities that the file
                // refers to, so nothing outside the given file is read. This must be set before
                // Load to take effect.
                doc.XmlResolver = null;
                // Load throws on a missing or unreadable file and on XML that is not well-formed.
                // Both cases end in the catch below and give a null result.
                doc.Load(inputFilePath);

                BdtData bdtData = new BdtData();
                bdtData.general = new BdtData.General();
                // A path that starts with "/" is resolved from the document root rather than from
                // DocumentElement, so the root element must be named bdt. Only the first general
                // element is used. If none exists, generalNode is null and the scalar reads below
                // still give "" because the helper catches the null dereference. The SelectNodes
                // call on the doctors list then throws, and the whole parse returns null, so in
                // effect a general element is required.
                XmlNode generalNode = doc.DocumentElement.SelectSingleNode("/bdt/general");
                // Each scalar read takes the text of the first direct child with exactly this
                // name. XPath names are case-sensitive, so "KBV_Number" would not match and would
                // give "". Later duplicates of the same child are ignored.
                bdtData.general.kbvNumber = ParseString(generalNode, "kbv_number");
                bdtData.general.softwareResponsible = ParseString(generalNode, "software_responsible");
                bdtData.general.softwareName = ParseString(generalNode, "software_name");
                bdtData.general.hardwareName = ParseString(generalNode, "hardware_name");
                bdtData.general.doctorNumberSender = ParseString(generalNode, "doctor_number_sender");
                bdtData.general.establishmentNo = ParseString(generalNode, "establishment_no");
                bdtData.general.longLivingDoctorNumber = ParseString(generalNode, "long_living_doctor_nummer");
                bdtData.general.practiceTyp = ParseString(generalNode, "practice_typ");
                bdtData.general.practiceStreet = ParseString(generalNode, "practice_street");
                bdtData.general.practiceZipCity = ParseString(generalNode, "practice_zip_city");
                bdtData.general.doctorIndicator = ParseString(generalNode, "doctor_indicator");
                bdtData.general.practicePhoneNumber = ParseString(generalNode, "practice_phone_number");
                bdtData.general.practiceFaxNumber = ParseString(generalNode, "practice_fax_number");
                bdtData.general.practiceModemNumber = ParseString(generalNode, "practice_modem_number");

                // "doctors/doctor" selects the doctor children of every doctors child. If the file
                // has two doctors wrappers, their entries are merged into one list in document
                // order.
                foreach (XmlNode doctor in generalNode.SelectNodes("doctors/doctor"))
                {
                    // A doctor element without name or group_verbal still produces an entry, with
                    // "" in the missing fields. Nothing is filtered here.
                    BdtData.General.Doctor doctorBase = new BdtData.General.Doctor();
                    doctorBase.name = ParseString(doctor, "name");
                    doctorBase.groupVerbal = ParseString(doctor, "group_verbal");
                    bdtData.general.doctorList.Add(doctorBase);
                }
                // Each free category is stored as its first name child plus an ordered list of
                // text lines. The wrapper and item names must match the file exactly, including
                // free_categorys.
                foreach (XmlNode freeCat in generalNode.SelectNodes("free_categorys/free_category"))
                {
                    BdtData.General.FreeCat category = new BdtData.General.FreeCat();
                    category.name = ParseString(freeCat, "name");
                    foreach (XmlNode textNode in freeCat.SelectNodes("text_list/text"))
                    {
                        // The one-argument helper returns the entire trimmed text of the element,
                        // including the text of nested elements. For example, <text>  a <b>x</b>
                        // </text> becomes "a x". An empty text element adds "" instead of being
                        // skipped.
                        category.textList.Add(ParseString(textNode));
                    }
                    bdtData.general.freeCatList.Add(category);
                }

                // This is again an absolute path from the document root. A file with no patients
                // yields a BdtData with only the general section filled, which counts as success,
                // not null.
                foreach (XmlNode patientNode in doc.DocumentElement.SelectNodes("/bdt/patients/patient"))
                {
                    BdtData.Patient patient = new BdtData.Patient();
                    patient.personPatient = new BdtData.PersonPatient();
                    // If person_data is missing, personNode is null and every person field below
                    // becomes "". Nothing in this block throws, because person data contains no
                    // list reads.
                    XmlNode personNode = patientNode.SelectSingleNode("person_data");
                    patient.personPatient.patientNumber = ParseString(personNode, "patient_number");
                    patient.personPatient.nameAffix = ParseString(personNode, "name_affix");
                    patient.personPatient.lastName = ParseString(personNode, "last_name");
                    patient.personPatient.firstName = ParseString(personNode, "first_name");
                    // Dates such as birthday are copied as raw text. Their format is neither
                    // checked nor converted, so any value in the file passes through.
                    patient.personPatient.birthDay = ParseString(personNode, "birthday");
                    patient.personPatient.patientTitle = ParseString(personNode, "patient_title");
                    patient.personPatient.insuranceNo = ParseString(personNode, "insurance_no");
                    patient.personPatient.zip = ParseString(personNode, "zip");
                    patient.personPatient.city = ParseString(personNode, "city");
                    patient.personPatient.street = ParseString(personNode, "street");
                    patient.personPatient.streetNumber = ParseString(personNode, "street_number");
                    patient.personPatient.insuranceStatus = ParseString(personNode, "insurance_status");
                    patient.personPatient.sex = ParseString(personNode, "sex");
                    patient.personPatient.mainLastName = ParseString(personNode, "main_lastname");
                    patient.personPatient.mainFirstName = ParseString(personNode, "main_firstname");
                    patient.personPatient.mainBirthDay = ParseString(personNode, "main_birthday");
                    patient.personPatient.mainZip = ParseString(personNode, "main_zip");
                    patient.personPatient.mainCity = ParseString(personNode, "main_city");
                    patient.personPatient.mainStreet = ParseString(personNode, "main_street");
                    patient.personPatient.phoneNumber = ParseString(personNode, "phone_number");
                    patient.personPatient.mainSex = ParseString(personNode, "main_sex");
                    patient.personPatient.employer = ParseString(personNode, "employer");
                    patient.personPatient.accidentInsuranceId = ParseString(personNode, "accident_insurance_id");
                    // Height and weight stay strings with no numeric parsing or unit handling.
                    // "1,80", "180" and "" all reach the object unchanged.
                    patient.personPatient.height = ParseString(personNode, "height");
                    patient.personPatient.weight = ParseString(personNode, "weight");
                    patient.personPatient.vkNumber = ParseString(personNode, "vk_number");
                    patient.personPatient.ik = ParseString(personNode, "ik");
                    patient.personPatient.insuredStatus = ParseString(personNode, "insured_status");
                    patient.personPatient.eastWestStatus = ParseString(personNode, "east_west_status");

                    patient.medicalRecord = new BdtData.MedicalRecord();
                    // The medical record is in effect required. If the element is missing, the
                    // scalar reads give "", but the first SelectNodes call on the null node throws
                    // and the entire file yields null.
                    XmlNode medicalRecordNode = patientNode.SelectSingleNode("medical_record");
                    patient.medicalRecord.xrayNumber = ParseString(medicalRecordNode, "xray_number");
                    patient.medicalRecord.archivesNumber = ParseString(medicalRecordNode, "archives_number");
                    patient.medicalRecord.bgNumber = ParseString(medicalRecordNode, "bg_number");
                    patient.medicalRecord.patientSince = ParseString(medicalRecordNode, "patient_since");
                    patient.medicalRecord.dateLastInsuranceChange = ParseString(medicalRecordNode, "date_last_insurance_change");
                    patient.medicalRecord.profession = ParseString(medicalRecordNode, "profession");
                    patient.medicalRecord.employer = ParseString(medicalRecordNode, "employer");
                    // Phone numbers form a list: each phone_number element gives one trimmed
                    // string in document order, and empty elements give "" entries.
                    foreach (XmlNode phoneNumberNode in medicalRecordNode.SelectNodes("phone_number_list/phone_number"))
                    {
                        patient.medicalRecord.phoneNumberList.Add(ParseString(phoneNumberNode));
                    }
                    // Scalar reads do not depend on where the element stands in the file. Each is
                    // a separate XPath lookup, so nationality may appear before or after the list
                    // elements around it.
                    patient.medicalRecord.nationality = ParseString(medicalRecordNode, "nationality");
                    patient.medicalRecord.motherTongue = ParseString(medicalRecordNode, "mother_tongue");
                    patient.medicalRecord.familyDoctorNumber = ParseString(medicalRecordNode, "family_doctor_number");
                    patient.medicalRecord.distanceHomePractice = ParseString(medicalRecordNode, "distance_home_practice");
                    // Each assignment entry is kept as the full trimmed text of its element, so
                    // any inner structure is flattened into one string.
                    foreach (XmlNode assignmentDoctorGroupPracticesNode in medicalRecordNode.SelectNodes("assignment_doctor_group_practices_list/assignment_doctor_group_practices"))
                    {
                        patient.medicalRecord.assignmentDoctorGroupPracticesList.Add(ParseString(assignmentDoctorGroupPracticesNode));
                    }
                    patient.medicalRecord.recipeId = ParseString(medicalRecordNode, "recipe_id");
                    // This is a two-level list: each long_term_diagnosis gets its own since value
                    // and its own ordered list of plain-text diagnosis strings. The since values
                    // of two entries are never merged.
                    foreach (XmlNode longtermDiagnosesNode in medicalRecordNode.SelectNodes("long_term_diagnoses/long_term_diagnosis"))
                    {
                        BdtData.MedicalRecord.LongDiagnoses longDiagnoses = new BdtData.MedicalRecord.LongDiagnoses();
                        longDiagnoses.since = ParseString(longtermDiagnosesNode, "since");
                        foreach (XmlNode daignosesNode in longtermDiagnosesNode.SelectNodes("diagnoses/diagnosis"))
                        {
                            longDiagnoses.diagnosisList.Add(ParseString(daignosesNode));
                        }
                        patient.medicalRecord.longtermDiagnosesList.Add(longDiagnoses);
                    }
                    // Long-term drugs have the same shape as long-term diagnoses: one since value
                    // per group and the group's drug strings in document order.
                    foreach (XmlNode longtermDrugNode in medicalRecordNode.SelectNodes("long_term_drugs/long_term_drug"))
                    {
                        BdtData.MedicalRecord.LongDrugs longdrugs = new BdtData.MedicalRecord.LongDrugs();
                        longdrugs.since = ParseString(longtermDrugNode, "since");
                        foreach (XmlNode drugsNode in longtermDrugNode.SelectNodes("drugs/drug"))
                        {
                            longdrugs.drugList.Add(ParseString(drugsNode));
                        }
                        patient.medicalRecord.longtermDrugsList.Add(longdrugs);
                    }
                    // The wrapper names do not follow a single pattern (risk_factors,
                    // allergies_list, operation_list), so each path must match the file's element
                    // names exactly. A path that does not match simply yields an empty list, not
                    // an error.
                    foreach (XmlNode factorNode in medicalRecordNode.SelectNodes("risk_factors/factor"))
                    {
                        patient.medicalRecord.riskFactorsList.Add(ParseString(factorNode));
                    }
                    foreach (XmlNode allergiesNode in medicalRecordNode.SelectNodes("allergies_list/allergie"))
                    {
                        patient.medicalRecord.allergiesList.Add(ParseString(allergiesNode));
                    }
                    foreach (XmlNode accidentsNode in medicalRecordNode.SelectNodes("accidents_list/accident"))
                    {
                        patient.medicalRecord.accidentsList.Add(ParseString(accidentsNode));
                    }
                    foreach (XmlNode operationNode in medicalRecordNode.SelectNodes("operation_list/operation"))
                    {
                        patient.medicalRecord.operationList.Add(ParseString(operationNode));
                    }
                    foreach (XmlNode anamneseNode in medicalRecordNode.SelectNodes("anamnese_list/anamnese"))
                    {
                        patient.medicalRecord.anamneseList.Add(ParseString(anamneseNode));
                    }
                    // The counts of births, children and pregnancies stay text. An empty or
                    // non-numeric value is stored as given.
                    patient.medicalRecord.numberOfBirth = ParseString(medicalRecordNode, "number_of_birth");
                    patient.medicalRecord.numberOfChildren = ParseString(medicalRecordNode, "number_of_children");
                    patient.medicalRecord.numberOfPregnancies = ParseString(medicalRecordNode, "number_of_pregnancies");
                    // Each list here is built independently, so an empty or missing wrapper leaves
                    // only that one list empty.
                    foreach (XmlNode longtermTherapyNode in medicalRecordNode.SelectNodes("longterm_therapy_list/longterm_therapy"))
                    {
                        patient.medicalRecord.longtermTherapyList.Add(ParseString(longtermTherapyNode));
                    }
                    foreach (XmlNode controlDateNode in medicalRecordNode.SelectNodes("control_date_list/control_date"))
                    {
                        patient.medicalRecord.controlDateList.Add(ParseString(controlDateNode));
                    }

                    // The patient's own categories, from its medical record.
                    foreach (XmlNode freeCat in medicalRecordNode.SelectNodes("free_categorys/free_category"))
                    {
                        // This uses MedicalRecord.FreeCat, a nested type separate from
                        // General.FreeCat. It is filled the same way: the first name child plus
                        // the ordered text lines.
                        BdtData.MedicalRecord.FreeCat category = new BdtData.MedicalRecord.FreeCat();
                        category.name = ParseString(freeCat, "name");
                        foreach (XmlNode textNode in freeCat.SelectNodes("text_list/text"))
                        {
                            category.textList.Add(ParseString(textNode));
                        }
                        patient.medicalRecord.freeCatList.Add(category);
                    }

                    // Each treatment_data element is built in full, with all its lists,
                    // certificates, comments and result categories. Only after that does the check
                    // at its end decide whether it is kept.
                    foreach (XmlNode treatmentDataNode in patientNode.SelectNodes("treatment_data_list/treatment_data"))
                    {
                        BdtData.TreatmentData treatmentData = new BdtData.TreatmentData();
                        // The save day read here is the value tested at the end of this loop to
                        // decide whether the entry is kept.
                        treatmentData.dayOfSaveData = ParseString(treatmentDataNode, "day_save_data");
                        // Each of the following lists reads the direct wrapper under
                        // treatment_data and copies one trimmed string per item, in document
                        // order.
                        foreach (XmlNode currentDiagnosisNode in treatmentDataNode.SelectNodes("current_diagnosis_list/current_diagnosis"))
                        {
                            treatmentData.currentDiagnosisList.Add(ParseString(currentDiagnosisNode));
                        }
                        foreach (XmlNode mediOnRezepNode in treatmentDataNode.SelectNodes("medi_rezep_list/medi_rezep"))
                        {
                            treatmentData.mediOnRezepList.Add(ParseString(mediOnRezepNode));
                        }
                        foreach (XmlNode notMediOnRezepNode in treatmentDataNode.SelectNodes("not_medi_rezep_list/not_medi_rezep"))
                        {
                            treatmentData.notMediOnRezepList.Add(ParseString(notMediOnRezepNode));
                        }
                        foreach (XmlNode doctorsPatternNode in treatmentDataNode.SelectNodes("doctors_pattern_list/doctors_pattern"))
                        {
                            treatmentData.doctorsPatternList.Add(ParseString(doctorsPatternNode));
                        }
                        foreach (XmlNode resultNode in treatmentDataNode.SelectNodes("result_list/result"))
                        {
                            treatmentData.resultList.Add(ParseString(resultNode));
                        }
                        foreach (XmlNode foreignResultNode in treatmentDataNode.SelectNodes("foreign_result_list/foreign_result"))
                        {
                            treatmentData.foreignResultList.Add(ParseString(foreignResultNode));
                        }
                        foreach (XmlNode laborResultNode in treatmentDataNode.SelectNodes("labor_result_list/labor_result"))
                        {
                            treatmentData.laborResultList.Add(ParseString(laborResultNode));
                        }
                        foreach (XmlNode xrayResultNode in treatmentDataNode.SelectNodes("xray_result_list/xray_result"))
                        {
                            treatmentData.xrayResultList.Add(ParseString(xrayResultNode));
                        }
                        // The element names in this path must match the file exactly as written.
                        foreach (XmlNode bloodPessureNode in treatmentDataNode.SelectNodes("blood_pessure_list/blood_pessure"))
                        {
                            treatmentData.bloodPessureList.Add(ParseString(bloodPessureNode));
                        }
                        foreach (XmlNode symptomNode in treatmentDataNode.SelectNodes("symptoms_list/symptom"))
                        {
                            treatmentData.symptomsList.Add(ParseString(symptomNode));
                        }
                        foreach (XmlNode therapyNode in treatmentDataNode.SelectNodes("therapy_list/therapy"))
                        {
                            treatmentData.therapyList.Add(ParseString(therapyNode));
                        }
                        foreach (XmlNode physicalTherapyNode in treatmentDataNode.SelectNodes("physical_therapy_list/physical_therapy"))
                        {
                            treatmentData.physicalTherapyList.Add(ParseString(physicalTherapyNode));
                        }
                        foreach (XmlNode transferContentNode in treatmentDataNode.SelectNodes("transfer_content_list/transfer_content"))
                        {
                            treatmentData.transferContentList.Add(ParseString(transferContentNode));
                        }
                        // The sick-note interval is a single value, while the reasons for it are a
                        // list. A file with several au_time_interval children keeps only the
                        // first.
                        treatmentData.auTimeInterval = ParseString(treatmentDataNode, "au_time_interval");
                        foreach (XmlNode auBecauseNode in treatmentDataNode.SelectNodes("au_because_list/au_because"))
                        {
                            treatmentData.auBecause.Add(ParseString(auBecauseNode));
                        }
                        // This hospitalization value comes from the treatment entry. The invoice's
                        // billing.hospitalization further down is read separately from the invoice
                        // element.
                        treatmentData.hospitalization = ParseString(treatmentDataNode, "hospitalization");
                        foreach (XmlNode hospitalizationBecauseNode in treatmentDataNode.SelectNodes("hospitalization_because_list/hospitalization_because"))
                        {
                            treatmentData.hospitalizationBecause.Add(ParseString(hospitalizationBecauseNode));
                        }
                        // Certificates of type one and type two have the same XML shape, but each
                        // goes into its own type and list, so the same parse loop appears twice.
                        foreach (XmlNode certificateOneNode in treatmentDataNode.SelectNodes("certificate_one_list/certificate_one"))
                        {
                            BdtData.TreatmentData.CertificateOne certificateOne = new BdtData.TreatmentData.CertificateOne();
                            // The certificate name is the first certificate_name child. The
                            // certificate_info items that follow keep their document order.
                            certificateOne.certificateName = ParseString(certificateOneNode, "certificate_name");
                            foreach (XmlNode certificateInfoNode in certificateOneNode.SelectNodes("certificate_info_list/certificate_info"))
                            {
                                certificateOne.certificateInfoList.Add(ParseString(certificateInfoNode));
                            }
                            treatmentData.certificateOneList.Add(certificateOne);
                        }
                        foreach (XmlNode certificateTwoNode in treatmentDataNode.SelectNodes("certificate_two_list/certificate_two"))
                        {
                            BdtData.TreatmentData.CertificateTwo certificateTwo = new BdtData.TreatmentData.CertificateTwo();
                            certificateTwo.certificateName = ParseString(certificateTwoNode, "certificate_name");
                            foreach (XmlNode certificateInfoNode in certificateTwoNode.SelectNodes("certificate_info_list/certificate_info"))
                            {
                                certificateTwo.certificateInfoList.Add(ParseString(certificateInfoNode));
                            }
                            treatmentData.certificateTwoList.Add(certificateTwo);
                        }
                        // Letter fields are read as direct children of treatment_data, not from
                        // any letter wrapper, so a file that nests them one level deeper gives ""
                        // for each.
                        treatmentData.letterRecipientName = ParseString(treatmentDataNode, "letter_recipient_name");
                        treatmentData.salutation = ParseString(treatmentDataNode, "salutation");
                        treatmentData.street = ParseString(treatmentDataNode, "street");
                        treatmentData.zip = ParseString(treatmentDataNode, "zip");
                        treatmentData.city = ParseString(treatmentDataNode, "city");
                        foreach (XmlNode concludingSentenceNode in treatmentDataNode.SelectNodes("concluding_sentence_list/concluding_sentence"))
                        {
                            treatmentData.concludingSentence.Add(ParseString(concludingSentenceNode));
                        }
                        // These three keys are camelCase, while most keys are snake_case. XPath
                        // matching is case-sensitive, so the file must use exactly phoneNumber,
                        // faxNumber and docNumber.
                        treatmentData.phoneNumber = ParseString(treatmentDataNode, "phoneNumber");
                        treatmentData.faxNumber = ParseString(treatmentDataNode, "faxNumber");
                        treatmentData.docNumber = ParseString(treatmentDataNode, "docNumber");
                        // Letter content lines keep their document order, and empty elements give
                        // "" entries.
                        foreach (XmlNode letterContentNode in treatmentDataNode.SelectNodes("letter_content_list/letter_content"))
                        {
                            treatmentData.letterContent.Add(ParseString(letterContentNode));
                        }
                        foreach (XmlNode commentNode in treatmentDataNode.SelectNodes("comment_list/comment"))
                        {
                            // Each comment block holds a name and ordered text lines. The blocks
                            // are collected into categoryComment.
                            BdtData.TreatmentData.Comment comment = new BdtData.TreatmentData.Comment();
                            comment.name = ParseString(commentNode, "name");
                            foreach (XmlNode textNode in commentNode.SelectNodes("text_list/text"))
                            {
                                comment.textList.Add(ParseString(textNode));
                            }
                            treatmentData.categoryComment.Add(comment);
                        }

                        // Each result category carries a name, its device characteristic fields,
                        // any number of measurements and a closing signature.
                        foreach (XmlNode resultCategoryNode in treatmentDataNode.SelectNodes("result_category_list/result_category"))
                        {
                            BdtData.TreatmentData.ResultCategory resultCategory = new BdtData.TreatmentData.ResultCategory();
                            // The category name comes from the result_category_name child and is
                            // stored in the field resultCategory.
                            resultCategory.resultCategory = ParseString(resultCategoryNode, "result_category_name");
                            foreach (XmlNode deviceCharacteristicsFieldNode in resultCategoryNode.SelectNodes("device_characteristics_field_list/device_characteristics_field"))
                            {
                                // Each device characteristic field is added as one trimmed string
                                // per element.
                                resultCategory.deviceCharacteristicsFieldMap.Add(ParseString(deviceCharacteristicsFieldNode));
                            }
                            foreach (XmlNode measurementNode in resultCategoryNode.SelectNodes("measurement_list/measurement"))
                            {
                                // A measurement consists of the scalar values below plus three
                                // text lists. Results, units, dates and times all stay raw
                                // strings, with no numeric or date conversion.
                                BdtData.TreatmentData.ResultCategory.Measurement measurement = new BdtData.TreatmentData.ResultCategory.Measurement();
                                measurement.testID = ParseString(measurementNode, "test_id");
                                measurement.testName = ParseString(measurementNode, "test_name");
                                measurement.testState = ParseString(measurementNode, "test_state");
                                measurement.resultValue = ParseString(measurementNode, "result_value");
                                measurement.unit = ParseString(measurementNode, "unit");
                                measurement.limitIndicator = ParseString(measurementNode, "limit_indicator");
                                measurement.sampleMaterialNumber = ParseString(measurementNode, "sample_material_number");
                                measurement.sampleMaterialName = ParseString(measurementNode, "sample_material_name");
                                measurement.matrialSpecification = ParseString(measurementNode, "matrial_specification");
                                measurement.inspectionDate = ParseString(measurementNode, "inspection_date");
                                measurement.inspectionTime = ParseString(measurementNode, "inspection_time");
                                measurement.germName = ParseString(measurementNode, "germ_name");
                                measurement.germNumber = ParseString(measurementNode, "germ_number");
                                measurement.resistanceMethod = ParseString(measurementNode, "resistance_method");
                                measurement.activeSubstanceId = ParseString(measurementNode, "active_substance_id");
                                measurement.activeSubstanceGenericName = ParseString(measurementNode, "active_substance_generic_name");
                                measurement.breakpointValue = ParseString(measurementNode, "breakpoint_value");
                                measurement.resistanceInterpretation = ParseString(measurementNode, "resistance_interpretation");
                                measurement.normalValueText = ParseString(measurementNode, "normal_value_text");
                                // Notes, result texts and endings are separate lists, each in
                                // document order under its own wrapper.
                                foreach (XmlNode noteNode in measurementNode.SelectNodes("note_list/note"))
                                {
                                    measurement.noteList.Add(ParseString(noteNode));
                                }
                                foreach (XmlNode resultTextNode in measurementNode.SelectNodes("result_text_list/result_text"))
                                {
                                    measurement.resultTextList.Add(ParseString(resultTextNode));
                                }
                                foreach (XmlNode endingNode in measurementNode.SelectNodes("ending_list/ending"))
                                {
                                    measurement.endingList.Add(ParseString(endingNode));
                                }
                                resultCategory.measurementList.Add(measurement);
                            }
                            // The signature is read after the measurements only in code order.
                            // Because it is an independent lookup, its position inside
                            // result_category in the file does not matter.
                            resultCategory.signature = ParseString(resultCategoryNode, "signature");
                            treatmentData.resultCategoryList.Add(resultCategory);
                        }
                        // Entries whose trimmed save day has two characters or fewer are dropped,
                        // including entries that lack one. For example, "" and "12" are discarded
                        // and "123" is kept. The Length access needs no null check because
                        // ParseString never returns null.
                        if (treatmentData.dayOfSaveData.Length > 2)
                        {
                            patient.treatmentDataList.Add(treatmentData);
                        }
                    }

                    // Each invoice gets its type, its coded diagnoses and a Billing object built
                    // alongside it. The Billing object has no XML wrapper of its own: all its
                    // fields are direct children of the invoice element.
                    foreach (XmlNode invoiceNode in patientNode.SelectNodes("invoice_list/invoice"))
                    {
                        BdtData.Invoice invoice = new BdtData.Invoice();
                        BdtData.Billing billing = new BdtData.Billing();
                        invoice.type = ParseString(invoiceNode, "type");
                        // These diagnoses differ from the long-term ones: each diagnosis element
                        // here has name_diagnosis, icd and secured children, while a long-term
                        // diagnosis is plain text. The path "diagnoses/diagnosis" is relative to
                        // the invoice, so the two never collide.
                        foreach (XmlNode diagnosisNode in invoiceNode.SelectNodes("diagnoses/diagnosis"))
                        {
                            BdtData.Invoice.Diagnosis diagnose = new BdtData.Invoice.Diagnosis();
                            diagnose.nameDiagnosis = ParseString(diagnosisNode, "name_diagnosis");
                            diagnose.icd = ParseString(diagnosisNode, "icd");
                            diagnose.secured = ParseString(diagnosisNode, "secured");
                            invoice.diagnose.Add(diagnose);
                        }
                        billing.quarter = ParseString(invoiceNode, "quarter");
                        // A quarter of one to four characters is left-padded with zeros to five.
                        // "1234" becomes "01234" and "5" becomes "00005". An empty quarter stays
                        // "", and five or more characters are left unchanged.
                        if (billing.quarter.Length < 5 && billing.quarter.Length > 0)
                        {
                            billing.quarter = billing.quarter.PadLeft(5, '0');
                        }
                        // All billing values from here on are direct children of the invoice
                        // element, read in the same way as the other scalars.
                        billing.issueDate = ParseString(invoiceNode, "issue_date");
                        billing.validityDate = ParseString(invoiceNode, "validity_date");
                        billing.office = ParseString(invoiceNode, "office");
                        billing.subSponserGroup = ParseString(invoiceNode, "sub_sponser_group");
                        billing.billingCategory = ParseString(invoiceNode, "billing_category");
                        billing.lastInputDate = ParseString(invoiceNode, "last_input_date");
                        billing.lastDayValidity = ParseString(invoiceNode, "last_day_validity");
                        billing.rulesRelatingToFees = ParseString(invoiceNode, "rules_relating_fees");
                        billing.billingArea = ParseString(invoiceNode, "billing_area");
                        billing.sufferingCause = ParseString(invoiceNode, "suffering_cause");
                        billing.presumedBirthday = ParseString(invoiceNode, "presumed_birthday");
                        billing.billSubGroup = ParseString(invoiceNode, "bill_subgroup");
                        foreach (XmlNode diagNode in invoiceNode.SelectNodes("diag_list/diag"))
                        {
                            billing.diagList.Add(ParseString(diagNode));
                        }
                        foreach (XmlNode explanatoryTextNode in invoiceNode.SelectNodes("explanatory_text_list/explanatory_text"))
                        {
                            billing.explanatoryTextTransfer.Add(ParseString(explanatoryTextNode));
                        }
                        // Checkbox values stay as the raw text from the file. No conversion to
                        // true or false takes place, so the consumer must interpret them.
                        billing.checkboxLSR = ParseString(invoiceNode, "checkbox_lrs");
                        billing.checkboxTWI = ParseString(invoiceNode, "checkbox_twi");
                        billing.checkboxABO_RH = ParseString(invoiceNode, "checkbox_abo_rh");
                        billing.checkboxAK = ParseString(invoiceNode, "checkbox_ak");
                        billing.transferFormDoctorNumber = ParseString(invoiceNode, "transfer_form_doctor_number");
                        billing.transferFromSection = ParseString(invoiceNode, "transfer_from_section");
                        // Stationary treatment periods are a list of strings, one per element, in
                        // document order.
                        foreach (XmlNode stationaryTreatmentPeriodNode in invoiceNode.SelectNodes("stationary_treatment_period_list/stationary_treatment_period"))
                        {
                            billing.stationaryTreatmentPeriods.Add(ParseString(stationaryTreatmentPeriodNode));
                        }
                        billing.furtherTreatingDoctor = ParseString(invoiceNode, "further_treating_doctor");
                        billing.legalDeductionsStationaryTreatment = ParseString(invoiceNode, "legal_deductions_stationary_treatment");
                        billing.stationaryTreatmentClass = ParseString(invoiceNode, "stationary_treatment_class");
                        billing.hospitalName = ParseString(invoiceNode, "hospital_name");
                        // This is the invoice-level hospitalization, independent of the treatment
                        // entry's field of the same name.
                        billing.hospitalization = ParseString(invoiceNode, "hospitalization");
                        billing.accidentDay = ParseString(invoiceNode, "accident_day");
                        billing.accidentTime = ParseString(invoiceNode, "accident_time");
                        billing.arrivalsDate = ParseString(invoiceNode, "arrivals_date");
                        billing.arrivalsTime = ParseString(invoiceNode, "arrivals_time");
                        billing.startWorking = ParseString(invoiceNode, "start_working");
                        billing.accidentPlace = ParseString(invoiceNode, "accident_place");
                        billing.employment = ParseString(invoiceNode, "employment");
                        billing.employedSince = ParseString(invoiceNode, "employed_since");
                        billing.nationality = ParseString(invoiceNode, "nationality");
                        billing.company = ParseString(invoiceNode, "company");
                        // Accident descriptions are kept as line lists, so text split over several
                        // elements stays split and in order.
                        foreach (XmlNode courseOfAccidentNode in invoiceNode.SelectNodes("course_of_accident_list/course_of_accident"))
                        {
                            billing.courseOfAccident.Add(ParseString(courseOfAccidentNode));
                        }
                        foreach (XmlNode behaviorOfinjuredNode in invoiceNode.SelectNodes("behavior_of_injured_list/behavior_of_injured"))
                        {
                            billing.behaviorOfinjured.Add(ParseString(behaviorOfinjuredNode));
                        }
                        billing.initialTreatment = ParseString(invoiceNode, "initial_treatment");
                        billing.treatmentBy = ParseString(invoiceNode, "treatment_by");
                        billing.natureOfFirstTreatment = ParseString(invoiceNode, "nature_of_first_treatment");
                        billing.influenceOfAlcohol = ParseString(invoiceNode, "influence_of_alcohol");
                        // Signs of alcohol influence form a list, while the yes or no style value
                        // just above is a single string.
                        foreach (XmlNode signsInfluenceOfAlcoholNode in invoiceNode.SelectNodes("signs_influence_of_alcohol_list/signs_influence_of_alcohol"))
                        {
                            billing.signsInfluenceOfAlcohol.Add(ParseString(signsInfluenceOfAlcoholNode));
                        }
                        billing.bloodCollection = ParseString(invoiceNode, "blood_collection");
                        foreach (XmlNode resultNode in invoiceNode.SelectNodes("result_list/result"))
                        {
                            billing.result.Add(ParseString(resultNode));
                        }
                        foreach (XmlNode xrayResultNode in invoiceNode.SelectNodes("xray_result_list/xray_result"))
                        {
                            billing.xrayResult.Add(ParseString(xrayResultNode));
                        }
                        foreach (XmlNode firstcareAccidentInsuranceConsultantNode in invoiceNode.SelectNodes("firstcare_accident_insurance_consultant_list/firstcare_accident_insurance_consultant"))
                        {
                            billing.firstcareAccidentInsuranceConsultant.Add(ParseString(firstcareAccidentInsuranceConsultantNode));
                        }
                        foreach (XmlNode pathologicalChangesRegardlessOfAccidentNode in invoiceNode.SelectNodes("pathological_changes_regardless_of_accident_list/pathological_changes_regardless_of_accident"))
                        {
                            billing.pathologicalChangesRegardlessOfAccident.Add(ParseString(pathologicalChangesRegardlessOfAccidentNode));
                        }
                        // Each misgivings detail or flag is a single value, and each matching type
                        // list holds one string per element.
                        billing.misgivingsDetails = ParseString(invoiceNode, "misgivings_details");
                        foreach (XmlNode misgivingsTypeNode in invoiceNode.SelectNodes("misgivings_type_list/misgivings_type"))
                        {
                            billing.misgivingsType.Add(ParseString(misgivingsTypeNode));
                        }
                        billing.misgivingsAgainstAccident = ParseString(invoiceNode, "misgivings_against_accident");
                        foreach (XmlNode misgivingsAgainstAccidentTypeNode in invoiceNode.SelectNodes("misgivings_against_accident_type_list/misgivings_against_accident_type"))
                        {
                            billing.misgivingsAgainstAccidentType.Add(ParseString(misgivingsAgainstAccidentTypeNode));
                        }
                        // The fit-for-work flag is a single value. Its dates come from a separate
                        // list in document order.
                        billing.fitForWork = ParseString(invoiceNode, "fit_for_work");
                        foreach (XmlNode fitForWorkDateNode in invoiceNode.SelectNodes("fit_for_work_date_list/fit_for_work_date"))
                        {
                            billing.fitForWorkFromDate.Add(ParseString(fitForWorkDateNode));
                        }
                        billing.incapacityCertificate = ParseString(invoiceNode, "incapacity_certificate");
                        billing.requiredSpecialTreatment = ParseString(invoiceNode, "required_special_treatment");
                        billing.specialTreatmentBy = ParseString(invoiceNode, "special_treatment_by");
                        foreach (XmlNode addresseTreatedDoctorNode in invoiceNode.SelectNodes("addresse_treated_doctor_list/addresse_treated_doctor"))
                        {
                            billing.addresseTreatedDoctor.Add(ParseString(addresseTreatedDoctorNode));
                        }
                        foreach (XmlNode incapacityCertificateFromNode in invoiceNode.SelectNodes("incapacity_certificate_from_list/incapacity_certificate_from"))
                        {
                            billing.incapacityCertificateFrom.Add(ParseString(incapacityCertificateFromNode));
                        }
                        foreach (XmlNode incapacityCertificateLengthNode in invoiceNode.SelectNodes("incapacity_certificate_length_list/incapacity_certificate_length"))
                        {
                            billing.incapacityCertificateLength.Add(ParseString(incapacityCertificateLengthNode));
                        }
                        billing.billingType = ParseString(invoiceNode, "billing_type");
                        billing.generalTreatmentBy = ParseString(invoiceNode, "general_treatment_by");
                        // The over-three-days value is kept as text, not as a boolean.
                        billing.incapacityCertificateOver3Days = ParseString(invoiceNode, "incapacity_certificate_over_3_days");
                        foreach (XmlNode endIncapacityCertificateNode in invoiceNode.SelectNodes("end_incapacity_certificate_list/end_incapacity_certificate"))
                        {
                            billing.endIncapacityCertificate.Add(ParseString(endIncapacityCertificateNode));
                        }
                        foreach (XmlNode inspectionDateNode in invoiceNode.SelectNodes("inspection_date_list/inspection_date"))
                        {
                            billing.inspectionDate.Add(ParseString(inspectionDateNode));
                        }
                        // The billing number, addressee and dates are single values and default to
                        // "" when absent.
                        billing.billingNumber = ParseString(invoiceNode, "billing_number");
                        billing.invoiceAddressee = ParseString(invoiceNode, "invoice_addresse");
                        billing.transferDoctor = ParseString(invoiceNode, "transfer_doctor");
                        billing.billingDate = ParseString(invoiceNode, "billing_date");
                        billing.endSummary = ParseString(invoiceNode, "end_summary");
                        // abdingungDeclaration and subAccount are matched case-sensitively in this
                        // exact camelCase form.
                        billing.abdingungDeclaration = ParseString(invoiceNode, "abdingungDeclaration");
                        billing.subAccount = ParseString(invoiceNode, "subAccount");
                        billing.attachment = ParseString(invoiceNode, "attachment");
                        // The header and footer lists hold one trimmed string per element. An
                        // empty list means the wrapper or its items are missing.
                        foreach (XmlNode headerNode in invoiceNode.SelectNodes("header_list/header"))
                        {
                            billing.headerList.Add(ParseString(headerNode));
                        }
                        foreach (XmlNode footerNode in invoiceNode.SelectNodes("footer_list/footer"))
                        {
                            billing.footerList.Add(ParseString(footerNode));
                        }
                        // Billing is already complete here, so attaching it before the medical
                        // services are read changes nothing. The services go onto the invoice
                        // itself.
                        invoice.billing = billing;
                        // Each medical service holds a performance day and a list of fee entries.
                        foreach (XmlNode medicalServiceNode in invoiceNode.SelectNodes("medical_service_list/medical_service"))
                        {
                            BdtData.MedicalServices medicalServices = new BdtData.MedicalServices();
                            medicalServices.performanceDay = ParseString(medicalServiceNode, "performance_day");
                            foreach (XmlNode feesNode in medicalServiceNode.SelectNodes("fees_list/fees"))
                            {
                                // A fee entry holds scalar values plus three lists: letter
                                // recipients, free justification texts and organs.
                                BdtData.MedicalServices.Fees fees = new BdtData.MedicalServices.Fees();
                                fees.feesNumber = ParseString(feesNode, "fees_number");
                                fees.typeOfExamination = ParseString(feesNode, "type_of_examination");
                                foreach (XmlNode recipientOfLetterNode in feesNode.SelectNodes("recipient_of_letters/recipient_of_letter"))
                                {
                                    fees.recipientOfLetter.Add(ParseString(recipientOfLetterNode));
                                }
                                // Kilometre, multiplier and time values stay strings. Nothing here
                                // parses or validates numbers.
                                fees.kilometer = ParseString(feesNode, "kilometer");
                                fees.multiplier = ParseString(feesNode, "multiplier");
                                fees.aboutTime = ParseString(feesNode, "about_time");
                                fees.orderDate = ParseString(feesNode, "order_time");
                                foreach (XmlNode freeJustificationTextNode in feesNode.SelectNodes("free_justification_text_list/free_justification_text"))
                                {
                                    fees.freeJustificationText.Add(ParseString(freeJustificationTextNode));
                                }
                                fees.medicationReason = ParseString(feesNode, "medication_reason");
                                fees.materialCostsName = ParseString(feesNode, "material_costs_name");
                                fees.materialCosts = ParseString(feesNode, "material_costs");
                                fees.percent = ParseString(feesNode, "percent");
                                foreach (XmlNode organoNode in feesNode.SelectNodes("organ_list/organ"))
                                {
                                    fees.organList.Add(ParseString(organoNode));
                                }
                                fees.placeForHomeVisit = ParseString(feesNode, "place_for_home_visit");
                                fees.zoneDuringVisits = ParseString(feesNode, "zone_during_visits");
                                fees.infoFeesNumber = ParseString(feesNode, "info_fees_number");
                                // The fee, factor, amount, total and point value are copied as
                                // text with no arithmetic, so nothing checks that they agree with
                                // each other.
                                fees.fees = ParseString(feesNode, "fees");
                                fees.factor = ParseString(feesNode, "factor");
                                fees.amount = ParseString(feesNode, "amount");
                                fees.totalPrivateBill = ParseString(feesNode, "total_private_bill");
                                fees.pointValue = ParseString(feesNode, "point_value");
                                fees.honoraryTitle = ParseString(feesNode, "honorary_title");
                                fees.reportName = ParseString(feesNode, "report_name");
                                // The fee is added only after all its fields and lists are set, so
                                // list order follows the document order of the fees elements.
                                medicalServices.feesList.Add(fees);
                            }
                            invoice.medicalServiceList.Add(medicalServices);
                        }
                        // The invoice is attached only after its billing and services are
                        // complete.
                        patient.invoiceList.Add(invoice);
                    }
                    // The patient is added after all its parts are built. An exception in a later
                    // patient still discards every patient already added, because the whole tree
                    // is dropped.
                    bdtData.patientList.Add(patient);

                }

                // The tree is returned only after every patient has been read without an escaping
                // exception.
                return bdtData;
            }
            catch (Exception ex)
            {
                // The exception is logged with the class tag, and null signals failure. Callers
                // must test for null before using the result.
                Log.Error(TAG, "Error parse XML", ex);
                return null;
            }
        }

        /// <summary>
        /// Reads the whole trimmed text of an element that is already selected, used for list
        /// items. A null node gives "", so the result is never null.
        /// </summary>
        private string ParseString(XmlNode node)
        {
            try
            {
                // InnerText joins the text of the element and all its descendants before trimming.
                // For example, "<x> a<y>b</y> </x>" gives "ab".
                return node != null ? node.InnerText.Trim() : "";
            }
            catch
            {
                // Any exception here also yields "", so a bad item becomes an empty entry instead
                // of aborting the parse.
                return "";
            }
        }

        /// <summary>
        /// Reads the trimmed text of the first child matched by the XPath key under node. A missing
        /// child, a null node or an unusable key all give "".
        /// </summary>
        private string ParseString(XmlNode node, String key)
        {
            try
            {
                // Reassigning the parameter changes only this local copy, so the caller's node
                // stays unchanged. On a null node this line throws, and the catch turns that into
                // "".
                node = node.SelectSingleNode(key);
                return node != null ? node.InnerText.Trim() : "";
            }
            catch
            {
                // This catch is what makes null parent nodes, such as a missing person_data, give
                // empty fields instead of a failed parse.
                return "";
            }
        }
    }
}
