/*
 * String keys passed as the msg argument of controller calls, grouped by prefix. Because they are
 * const, each value is copied into the code that uses it, so a change reaches another assembly
 * only when that assembly is rebuilt.
 */
namespace mivovel
{
    public class MSG
    {
        ////////////////// Program-Flow //////////////////////
        public const string EGK_START = "start_egk";
        public const string DTA_START = "start_dta";
        public const string GDT_START = "start_gdt";
        public const string LOGIN_START = "start_login";
        public const string BDT_START = "start_bdt";
        /// <summary>
        /// Most program-flow values start with "start_", but GDT_LIST_START, CLOSE and the two
        /// update keys do not, so match on the value and not on a prefix.
        /// </summary>
        public const string GDT_LIST_START = "gdt_list_start";
        public const string CHECK_UPDATE = "check_update";
        /// <summary>
        /// IView's close report passes its own reason strings, such as "UserClosing", and not this
        /// constant.
        /// </summary>
        public const string CLOSE = "close";
        public const string CHECK_UPDATE_HIDE = "check_update_hide";


        /// <summary>
        /// EGKTerminal sends EGK_TERMINAL with ON_ERROR, and KVK_DATA and EGK_DATA with ON_MSG,
        /// each carrying a text line.
        /// </summary>
        public const string EGK = "egk";
        public const string EGK_SEARCH_PORT = "search_port";
        /// <summary>
        /// This value mixes case ("get_Data") while the others are lower case, and comparisons with
        /// == or switch are case-sensitive.
        /// </summary>
        public const string EGK_GET_DATA = "get_Data";
        public const string EGK_TERMINAL = "egk_terminal";
        public const string KVK_DATA = "kvk_data";
        public const string EGK_DATA = "egk_data";
        public const string EGK_SAVE_DATA = "egk_save_data";


        public const string DTA = "dta";
        public const string DTA_CREATE_BILL = "dta_create_bill";
        public const string DTA_SUCCESS = "dta_success";
        public const string DTA_DECODE = "dta_decode";


        public const string LOGIN = "login";
        /// <summary>
        /// Unlike its neighbours, this value lacks the prefix of the constant's name.
        /// </summary>
        public const string DAKOTA_SET_VERSAND_DIR = "set_versand_dir";
        public const string DAKOTA_INSTALL = "dakota_install";
        public const string DAKOTA_ENCODE = "dakota_encode";
        public const string DAKOTA_DECODE = "dakota_decode";
        public const string DAKOTA_RESTORE = "dakota_restore";
        public const string DAKOTA_BACKUP_DATA = "dakota_backup_data";

        public const string DAKOTA_UPDATE_STAMMDATEN_M = "dakota_update_stammdaten_m";
        public const string DAKOTA_READ_ZERTI_M = "dakota_read_zerti_m";
        public const string DAKOTA_MAKE_NEW_ZERTI_M = "dakota_make_new_zerti_m";
        public const string DAKOTA_INSTALL_M = "dakota_install_m";
        public const string DAKOTA_MAKE_SECOND_ZERTI_M = "dakota_make_second_zerti_m";
        public const string DAKOTA_RESTORE_M = "dakota_restore_m";
        public const string DAKOTA_BACKUP_DATA_M = "dakota_backup_data_m";
        public const string DAKOTA_START_ZERTI_M = "dakota_start_zerti_m";
        public const string DAKOTA_READ_PROTOKOLL_M = "dakota_read_protokoll_m";
        public const string DAKOTA_START_DAKOTA_M = "dakota_start_dakota_m";
        public const string DAKOTA_START_OPTION_MENU_M = "dakota_start_option_menu_m";
        public const string DAKOTA_SET_RESTORE_DIR = "dakota_set_restore_dir";
        public const string DAKOTA_CLOSE = "dakota_close";

        public const string DAKOTA_VERSAND = "dakota_versand";

        public const string GDT = "gdt";
        public const string GDT_LIST = "gdt_list";
        public const string GDT_LIST_FINISH = "gdt_list_finish";

        public const string BDT = "bdt";
        public const string BDT_CREATE_BDT = "bdt_create_bdt";
        public const string BDT_ERROR = "bdt_error";
        public const string BDT_FINISH = "bdt_finish";
    }
}
