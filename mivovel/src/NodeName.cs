/*
 * Collects the element names that the invoice input uses as compile-time string constants, so
 * every lookup shares one spelling. The constants are grouped by level: invoice and client data,
 * patient data, insurance and SAPV fields, items, then actions. Because they are const, their
 * values are copied into any code that uses them when it is compiled. After a change, every
 * assembly that references them must be rebuilt.
 */
using System;

namespace mivovel {
    class NodeName {
        /// <summary>
        /// Paired plural and singular names: the plural names the container and the singular names
        /// each entry inside it. The same pattern holds for items/item and actions/action.
        /// </summary>
        public const String invoices =                        "invoices";
        public const String invoice =                         "invoice";

        public const String client =                          "client";
        public const String ik =                              "ik";
        public const String team_name =                       "team_name";
        public const String name =                            "name";
        public const String phone =                           "phone";
        public const String fax =                             "fax";
        public const String email =                           "email";

        public const String patient =                         "patient";
        public const String first_name =                      "first_name";
        public const String last_name =                       "last_name";
        public const String birthday =                        "birthday";
        public const String address =                         "address";
        public const String zip =                             "zip";
        public const String city =                            "city";
        /// <summary>
        /// The identifier and the string differ in spelling. Only the string value is compared
        /// against the input, so it must stay exactly "pflegestuffe".
        /// </summary>
        public const String pflegestufe =                     "pflegestuffe";

        public const String admission_date =                  "admission_date";
        public const String diagnosis =                       "diagnosis";
        public const String icdcode =                         "icdcode";
        public const String icdname =                         "icdname";
        public const String number =                          "number";
        public const String date =                            "date";
        /// <summary>
        /// The value is spelled with a double m. It must match the input exactly as written.
        /// </summary>
        public const String ammount =                         "ammount";
        public const String month =                           "month";

        public const String hi_name =                         "hi_name";
        public const String hi_insurance_no =                 "hi_insurance_no";
        public const String hi_insurance_ik =                 "hi_insurance_ik";
        public const String hi_recipient_ik =                 "hi_recipient_ik";
        /// <summary>
        /// The identifier and its value are the same string, so renaming one means changing both
        /// where the input name changes.
        /// </summary>
        public const String betriebsstattennummer =           "betriebsstattennummer";

        public const String sapv =                            "sapv";
        public const String approved_date =                   "approved_date";
        public const String approved_nr =                     "approved_nr";
        public const String start_date =                      "start_date";
        public const String end_date =                        "end_date";
        public const String created_date =                    "created_date";

        public const String items =                           "items";
        public const String item =                            "item";
        public const String dta_id =                          "dta_id";
        public const String dta_name =                        "dta_name";
        public const String dta_location_name =               "dta_location_name";

        public const String actions =                         "actions";
        public const String action =                          "action";
        public const String price =                           "price";
        /// <summary>
        /// Holds the same string as ammount. The two names only mark whether the lookup is made at
        /// action level or invoice level, and either constant finds the same element.
        /// </summary>
        public const String ammount_action =                  "ammount";
        public const String day =                             "day";
        public const String start_time =                      "start_time";
        public const String end_time =                        "end_time";
        /// <summary>
        /// The identifier is German but the value is "price_indicator". Matching uses the value, so
        /// search for that string when tracing the input.
        /// </summary>
        public const String tarifkennzeichen =                "price_indicator";
        public const String overall_amount =                  "overall_amount";
        /// <summary>
        /// The value is the same snake_case string as the identifier, like most of the entries
        /// here.
        /// </summary>
        public const String hi_insurance_status =             "hi_insurance_status";
    }
}
