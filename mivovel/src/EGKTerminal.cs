/*
 * Reads KVK and eGK card records through a card terminal over the CT-API, a native library that
 * exists as a 32-bit and a 64-bit DLL. The CT_init, CT_data and CT_close wrappers pick the library
 * that matches the process. The port number comes from settings, or from a scan that opens and
 * closes ports 0 to 255. LoadDataFromTerminal opens the port, and getData then sends terminal
 * commands and card reads in rounds. Each parsed record goes to the controller as one
 * comma-separated line through callHandler, so SetController must be called first.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;


using Terminal.Core;

namespace mivovel
{
    class EGKTerminal : IModel
    {
        #region check fuctions

        /// <summary>
        /// The log tag evaluates to "EGKTerminal".
        /// </summary>
        private static string TAG = typeof(EGKTerminal).Name;

        //-----------------------------Attributs--------------------------------
        private const byte OK = 0x00;
        private const byte ERR_INVALID = 0xFF; // invalid argument
        private const byte ERR_CT = 0xF8;   //card terminal returned error
        private const byte ERR_TRANS = 0xF6;    // error in data transmission
        private const byte ERR_MEMORY = 0xF5;   // allocation error
        private const byte ERR_HOST = 0x81;
        private const byte ERR_HTSI = 0x80;



        //-------------C/C++ functions of the CT-API-------------------
        [DllImport("CTORG32.dll", EntryPoint = "CT_data", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        internal static extern sbyte CT_data_32(
        Int32 portId,           // logical unit number of Card Terminal 
        ref Int32 dad,              // destination address
        ref Int32 sad,              // source address
        Int32 lenCmd,            // length command APDU 
        byte[] command,             // command APDU
        ref Int32 lenResponse,       // length Response APDU
        byte[] response        // response APDU
        );

        /// <summary>
        /// This is the 64-bit twin of the CT_data import above. The runtime loads a DllImport
        /// library on the first call into it, so a process needs only the library for its own
        /// bitness. A missing library shows up as an exception at that first call, which
        /// CheckTerminal and initTerminal log and turn into false or null.
        /// </summary>
        [DllImport("CTORG64.dll", EntryPoint = "CT_data", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        internal static extern sbyte CT_data_64(
        Int32 portId,           // logical unit number of Card Terminal 
        ref Int32 dad,              // destination address
        ref Int32 sad,              // source address
        Int32 lenCmd,            // length command APDU 
        byte[] command,             // command APDU
        ref Int32 lenResponse,       // length Response APDU
        byte[] response        // response APDU
        );


        /// <summary>
        /// Each extern comes in a pair with the same signature, one from each library.
        /// </summary>
        [DllImport("CTORG32.dll", EntryPoint = "CT_close", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        internal static extern sbyte CT_close_32(
        Int32 portId          // logical unit number of Card Terminal 
        );

        [DllImport("CTORG64.dll", EntryPoint = "CT_close", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        internal static extern sbyte CT_close_64(
        Int32 portId          // logical unit number of Card Terminal 
        );


        /// <summary>
        /// Every call in this class passes the port number as both arguments.
        /// </summary>
        [DllImport("CTORG32.dll", EntryPoint = "CT_init", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        internal static extern sbyte CT_init_32(
        Int32 portId,        // logical unit number of Card Terminal 
        Int32 ausPn          // weitgehend ohne Bedeutung
        );

        [DllImport("CTORG64.dll", EntryPoint = "CT_init", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        internal static extern sbyte CT_init_64(
        Int32 portId,        // logical unit number of Card Terminal 
        Int32 ausPn          // weitgehend ohne Bedeutung
        );


        //-------------wrapped functions of the CT-API-------------------
        internal static sbyte CT_data(
        Int32 portId,           // logical unit number of Card Terminal 
        ref Int32 dad,              // destination address
        ref Int32 sad,              // source address
        Int32 lenCmd,            // length command APDU 
        byte[] command,             // command APDU
        ref Int32 lenResponse,       // length Response APDU
        byte[] response        // response APDU
        )
        {

            // A 32-bit process can load only the 32-bit library, and a 64-bit process only the
            // 64-bit one, so the choice follows process bitness and not the operating system.
            if (!Environment.Is64BitProcess)
            {
                return CT_data_32(
                portId,           // logical unit number of Card Terminal 
                ref dad,              // destination address
                ref sad,              // source address
                lenCmd,            // length command APDU 
                command,             // command APDU
                ref lenResponse,       // length Response APDU
                response        // response APDU
                );
            }
            else
            {
                return CT_data_64(
                portId,           // logical unit number of Card Terminal 
                ref dad,              // destination address
                ref sad,              // source address
                lenCmd,            // length command APDU 
                command,             // command APDU
                ref lenResponse,       // length Response APDU
                response        // response APDU
                );

            }
        }

        /// <summary>
        /// Returns the CT-API result unchanged; StopTerminal discards it.
        /// </summary>
        internal static sbyte CT_close(
        Int32 portId          // logical unit number of Card Terminal 
        )
        {
            if (!Environment.Is64BitProcess)
            {
                return CT_close_32(
                portId          // logical unit number of Card Terminal 
                );
            }
            else
            {
                return CT_close_64(
                portId);
            }
        }


        internal static sbyte CT_init(
        Int32 portId,        // logical unit number of Card Terminal 
        Int32 ausPn          // weitgehend ohne Bedeutung
        )
        {

            if (!Environment.Is64BitProcess)
            {
                return CT_init_32(
                portId,        // logical unit number of Card Terminal 
                ausPn          // weitgehend ohne Bedeutung
                );
            }
            else
            {
                return CT_init_64(
                portId,        // logical unit number of Card Terminal 
                ausPn          // weitgehend ohne Bedeutung
                );
            }
        }


        /// <summary>
        /// The constructor only settles the port setting. Only a stored value of -1 starts a scan,
        /// and a port that is found is written back, so later instances skip the scan. The port is
        /// not kept in the instance, and the other methods take it as an argument.
        /// </summary>
        public EGKTerminal()
        {

            int portID = AppSettings.Get<int>( AppSettings.EGK_PORT_ID, 0);
            if (portID == -1)
            {
                portID = searchPort();
                // When the scan returns -1, nothing is written, so the next instance that reads -1
                // scans again.
                if (portID != -1)
                {
                    AppSettings.Set(AppSettings.EGK_PORT_ID, portID);

                }
            }
        }


        /// <summary>
        /// Probes one port by opening it and closing it again right away, whatever the open
        /// returned. Negative numbers give false without any native call. Any exception, such as
        /// one from a missing library, is logged and also gives false.
        /// </summary>
        public static bool CheckTerminal(int portId)
        {
            try
            {
                if (portId >= 0)
                {
                    sbyte cmdret = CT_init(portId, portId);
                    StopTerminal(portId);
                    // Only a CT-API result of 0 counts as success; the sbyte and byte operands are
                    // compared as int values.
                    if (cmdret == OK)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(TAG, ex);
                return false;
            }
            return false;
        }

        /// <summary>
        /// Tries ports 0 to 255 in order and returns the first one that opens, or -1. With no
        /// terminal attached, that means 256 open-and-close attempts.
        /// </summary>
        public static int searchPort()
        {
            for (int i = 0; i < 256; i++)
            {
                if (CheckTerminal(i) == true)
                {
                    return i;
                }
            }
            return -1;
        }




        /// <summary>
        /// Every exception from opening or reading is logged and turned into one error message for
        /// the host. If the port cannot be opened, initTerminal returns null, and the exception
        /// that follows lands in the same catch. The records are read by this instance, which holds
        /// the controller.
        /// </summary>
        public void LoadDataFromTerminal(int portId)
        {
            try
            {
                if (initTerminal(portId) == null)
                {
                    throw new InvalidOperationException("port " + portId + " does not open");
                }
                getData(portId);
                return;
            }
            catch (Exception ex)
            {
                Log.Error(TAG, ex);
                // callHandler goes through IModel, which needs a controller set by SetController;
                // without one, this call throws out of the catch.
                callHandler(EventType.ON_ERROR, MSG.EGK_TERMINAL, "Karte konnte nicht eingelesen werden.");
            }
        }


        /// <summary>
        /// Returns a new instance only when CT_init on portId returns 0, and null otherwise. The
        /// port stays open for the caller. The instance is created first, because its constructor
        /// may scan ports, and that scan opens and closes each port.
        /// </summary>
        public static EGKTerminal initTerminal(int portId)
        {
            try
            {
                EGKTerminal terminal = new EGKTerminal();
                if (CT_init(portId, portId) == OK)
                {
                    return terminal;
                }
            }
            catch (Exception ex)
            {
                Log.Error(TAG, ex);

                return null;
            }
            return null;
        }



        /// <summary>
        /// Runs up to 200 rounds. Each round asks the terminal for a card, reads it, and ends the
        /// action. A round ends the loop on "no more cards", on the login error, or when the
        /// personal data read fails. An exception closes the port and goes on to the caller, which
        /// reports it to the host.
        /// </summary>
        public void getData(int portId)
        {

            try
            {
                // In the CT-API, destination 1 is the terminal, 0 is the card and 2 as source is
                // the host. The 0x20 commands below go to 1 and the card reads go to 0. dad and
                // sad are set again before every call because CT_data takes them by ref and may
                // change them.
                Int32 dad, sad, lenCmd;
                int lenRes = 1024;
                byte[] command;
                byte[] response = new byte[1024];
                byte[] responseVd = new byte[1024];
                byte[] responsePd = new byte[1024];
                int lenResVd = 1024;
                int lenResPd = 1024;

                // A single space is what the output shows for either field when the ZUs read finds
                // no matching tag.
                String strZusAbr = " ";
                String strBesAbr = " ";

                // different status count of response
                for (int count = 1; count <= 200; count++)
                {

                    //--------------Status Lese EGK etc----------------------------
                    dad = 1; sad = 2; lenCmd = 5;
                    // CT_data takes lenRes as the buffer capacity and overwrites it with the reply
                    // length, so it is reset to 1024 before every call. Without the reset, an
                    // earlier short reply would cap this one.
                    lenRes = 1024;
                    command = new byte[5] { 0x20, 0x11, 0x00, 0x00, 0x00 };
                    // Each step judges its outcome only from the last two bytes of the reply,
                    // response[lenRes - 2] and response[lenRes - 1].
                    CT_data(portId, ref dad, ref sad, lenCmd, command, ref lenRes, response);
                    showResponse(response, lenRes, 1);
                    // If a reply is shorter than two bytes, lenRes - 2 is negative and the index
                    // throws. That exception reaches the catch at the end of the method, which
                    // closes the port and rethrows.
                    if (response[lenRes - 2] == 0x86)
                    {
                        int length = response[lenRes - 1];
                    }

                    //---------------------action required---------------------------
                    dad = 1; sad = 2; lenCmd = 6;
                    lenRes = 1024;
                    command = new byte[6] { 0x20, 0x12, 0x01, 0x00, 0x01, 0x01 };
                    CT_data(portId, ref dad, ref sad, lenCmd, command, ref lenRes, response);
                    // The status of this reply picks the path of the round: 62 00 ends the loop,
                    // 90 00 leads to the KVK reads and 90 01 to the eGK reads. Any other pair
                    // skips both and goes straight to the two closing commands.
                    showResponse(response, lenRes, 2);

                    if (response[lenRes - 2] == 0x62 && response[lenRes - 1] == 0x00)
                    {
                        //-------------stop if no more egk in card reader ------------
                        StopTerminal(portId);
                        // This message is sent as ON_ERROR with MSG.EGK_TERMINAL, the same pair
                        // used for the login error and for read failures, so only the text tells
                        // them apart.
                        callHandler(EventType.ON_ERROR, MSG.EGK_TERMINAL, "Keine weitere Kartendaten gefunden");
                        break;
                    }

                    //--------------------terminal ready to use---------------------
                    if (response[lenRes - 2] == 0x90 && response[lenRes - 1] == 0x00)
                    {
                        // select filesystem on card
                        dad = 0; sad = 2; lenCmd = 11;
                        lenRes = 1024;
                        // The reply status of this select does not stop the round; the KVK read
                        // below decides.
                        command = new byte[11] { 0x00, 0xA4, 0x04, 0x00, 0x06, 0xD2, 0x76, 0x00, 0x00, 0x01, 0x01 };
                        CT_data(portId, ref dad, ref sad, lenCmd, command, ref lenRes, response);
                        showResponse(response, lenRes, 3);
                        if (response[lenRes - 2] == 0x90)
                        {
                            int length = response[lenRes - 1];
                        }

                        // read KVK data
                        dad = 0; sad = 2; lenCmd = 5;
                        lenRes = 1024;
                        command = new byte[5] { 0x00, 0xB0, 0x00, 0x00, 0x00 };
                        CT_data(portId, ref dad, ref sad, lenCmd, command, ref lenRes, response);
                        showResponse(response, lenRes, 4);
                        // Both 90 00 and 62 82 lead to the same parsing. Any other status is taken
                        // as a missing login, which closes the port and ends the loop.
                        if (response[lenRes - 2] == 0x90 && response[lenRes - 1] == 0x00)
                        {
                            // The data are the reply without its two status bytes; for example, a
                            // reply with lenRes 258 gives a 256-byte kvk array.
                            byte[] kvk = new byte[lenRes - 2];
                            Array.Copy(response, kvk, lenRes - 2);
                            KvkResult kvkDaten = new KvkResult(kvk);
                            StringBuilder strRes = new StringBuilder();
                            // Fields are joined with ", ", and a null field adds only the
                            // separator, because string concatenation treats null as empty.
                            strRes.Append(kvkDaten.KrankenKassenName + ", ");
                            strRes.Append(kvkDaten.KrankenKassenNummer + ", ");
                            strRes.Append(kvkDaten.VersichertenNummer + ", ");
                            strRes.Append(kvkDaten.VertragskassenNummer + ", ");
                            strRes.Append(kvkDaten.VersichertenStatus + ", ");
                            strRes.Append(kvkDaten.StatusErgänzung + ", ");
                            strRes.Append(kvkDaten.Titel + ", ");
                            strRes.Append(kvkDaten.VorName + ", ");
                            strRes.Append(kvkDaten.NamensZusatz_VorsatzWort + ", ");
                            strRes.Append(kvkDaten.FamilienName + ", ");
                            strRes.Append(kvkDaten.GeburtsDatum + ", ");
                            strRes.Append(kvkDaten.StraßenName_HausNummer + ", ");
                            strRes.Append(kvkDaten.WohnsitzLänderCode + ", ");
                            strRes.Append(kvkDaten.Postleitzahl + ", ");
                            strRes.Append(kvkDaten.OrtsName + ", ");
                            strRes.Append(kvkDaten.GültigkeitsDatum + ", ");
                            strRes.Append(kvkDaten.EinleseDatum + ", ");
                            strRes.Append( kvkDaten.ZulassungsNummer);
                            // Each record ends with the four characters \n\r\n\r, with the line
                            // feed before the carriage return.
                            strRes.Append("\n\r\n\r");
                           
                            callHandler(EventType.ON_MSG, MSG.KVK_DATA, strRes.ToString());
                        }
                        else if (response[lenRes - 2] == 0x62 && response[lenRes - 1] == 0x82)
                        {
                            // These are the same steps as in the 90 00 branch above, so any change
                            // to the KVK output must be made in both places.
                            byte[] kvk = new byte[lenRes - 2];
                            Array.Copy(response, kvk, lenRes - 2);
                            KvkResult kvkDaten = new KvkResult(kvk);
                            StringBuilder strRes = new StringBuilder();
                            strRes.Append(kvkDaten.KrankenKassenName + ", ");
                            strRes.Append(kvkDaten.KrankenKassenNummer + ", ");
                            strRes.Append(kvkDaten.VersichertenNummer + ", ");
                            strRes.Append(kvkDaten.VertragskassenNummer + ", ");
                            strRes.Append(kvkDaten.VersichertenStatus + ", ");
                            strRes.Append(kvkDaten.StatusErgänzung + ", ");
                            strRes.Append(kvkDaten.Titel + ", ");
                            strRes.Append(kvkDaten.VorName + ", ");
                            strRes.Append(kvkDaten.NamensZusatz_VorsatzWort + ", ");
                            strRes.Append(kvkDaten.FamilienName + ", ");
                            strRes.Append(kvkDaten.GeburtsDatum + ", ");
                            strRes.Append(kvkDaten.StraßenName_HausNummer + ", ");
                            strRes.Append(kvkDaten.WohnsitzLänderCode + ", ");
                            strRes.Append(kvkDaten.Postleitzahl + ", ");
                            strRes.Append(kvkDaten.OrtsName + ", ");
                            strRes.Append(kvkDaten.GültigkeitsDatum + ", ");
                            strRes.Append(kvkDaten.EinleseDatum + ", ");
                            strRes.Append(kvkDaten.ZulassungsNummer);
                            strRes.Append("\n\r\n\r");
                            callHandler(EventType.ON_MSG, MSG.KVK_DATA, strRes.ToString());
                        }
                        else
                        {
                            //-------------no login into terminal --------------
                            StopTerminal(portId);
                            // This break skips the Vsd read and the closing commands of the round.
                            callHandler(EventType.ON_ERROR, MSG.EGK_TERMINAL, "Sie müssen sich am Gerät einloggen");
                            break;
                        }

                        // read Vsd
                        dad = 0; sad = 2; lenCmd = 4;
                        lenRes = 1024;
                        // These are the same command bytes as the first closing command at the end
                        // of the round, so a KVK round sends them twice.
                        command = new byte[4] { 0x00, 0x0E, 0x00, 0x00 };
                        CT_data(portId, ref dad, ref sad, lenCmd, command, ref lenRes, response);
                        showResponse(response, lenRes, 5);

                        if (response[lenRes - 2] == 0x90)
                        {
                            int length = response[lenRes - 1];
                        }


                        //---------------------finish action ---------------------------
                        dad = 1; sad = 2; lenCmd = 6;
                        lenRes = 1024;
                        // The reply to this command stays in response, and it is what the 90 01
                        // test below sees.
                        command = new byte[6] { 0x20, 0x15, 0x01, 0x01, 0x01, 0x01 };
                        CT_data(portId, ref dad, ref sad, lenCmd, command, ref lenRes, response);
                        showResponse(response, lenRes, 6);

                        if (response[lenRes - 2] == 0x90)
                        {
                            int length = response[lenRes - 1];
                        }
                    }
                    // This test reads whatever reply response holds now. After the KVK path, that
                    // is the reply to its last command; otherwise it is the reply to the request
                    // at the top of the round.
                    if (response[lenRes - 2] == 0x90 && response[lenRes - 1] == 0x01)
                    {
                        // select filesystem on card
                        dad = 0; sad = 2; lenCmd = 11;
                        lenRes = 1024;
                        // This select differs from the KVK select only in its fourth byte and its
                        // last byte.
                        command = new byte[11] { 0x00, 0xA4, 0x04, 0x0C, 0x06, 0xD2, 0x76, 0x00, 0x00, 0x01, 0x02 };
                        CT_data(portId, ref dad, ref sad, lenCmd, command, ref lenRes, response);
                        showResponse(response, lenRes, 7);

                        if (response[lenRes - 2] == 0x90)
                        {
                            int length = response[lenRes - 1];
                        }

                        // Each card starts without the previous card's values.
                        strZusAbr = " ";
                        strBesAbr = " ";

                        // read ZUs
                        dad = 0; sad = 2; lenCmd = 7;
                        lenRes = 1024;
                        // The third byte is the only difference between this read and the two
                        // reads below: 0x8C here, 0x81 for PD and 0x82 for VD.
                        command = new byte[7] { 0x00, 0xB0, 0x8C, 0x00, 0x00, 0x00, 0x00 };
                        CT_data(portId, ref dad, ref sad, lenCmd, command, ref lenRes, response);
                        showResponse(response, lenRes, 8);

                        // Without 90 00, both fields keep their single space and the round
                        // continues.
                        if (response[lenRes - 2] == 0x90 && response[lenRes - 1] == 0x00)
                        {
                            // The scan takes the first byte equal to 0x91 as a tag, the byte after
                            // it as a length and that many following bytes as the value. It stops
                            // at the first match, whether or not that match passes the bounds
                            // checks.
                            for (int d = 0; d < lenRes; d++)
                            {
                                if (response[d] == 0x91)
                                {
                                    // The length byte must lie before the two status bytes, and
                                    // the value must end at or before them; otherwise the scan
                                    // stops and the field stays a single space.
                                    if (d + 1 >= lenRes - 2)
                                    {
                                        break;
                                    }
                                    int length = response[d + 1];
                                    if (d + 2 + length > lenRes - 2)
                                    {
                                        break;
                                    }
                                    byte[] byteTmpResp = new byte[length];
                                    for (int g = 0; g < length; g++)
                                    {
                                        // d rises with g, so response[d + 2] walks along the
                                        // value. Example: a tag at d = 4 with length 3 reads bytes
                                        // 6, 7 and 8, and the check above needs 9 <= lenRes - 2.
                                        byteTmpResp[g] = response[d + 2];
                                        d++;
                                    }
                                    // The value bytes are decoded as UTF-8, and a length of 0
                                    // gives an empty string.
                                    strZusAbr = Encoding.UTF8.GetString(byteTmpResp);
                                    break;
                                }
                            }
                            // The same scan runs for tag 0x92, again from the start of the reply,
                            // and fills strBesAbr.
                            for (int d = 0; d < lenRes; d++)
                            {
                                if (response[d] == 0x92)
                                {
                                    if (d + 1 >= lenRes - 2)
                                    {
                                        break;
                                    }
                                    int length = response[d + 1];
                                    if (d + 2 + length > lenRes - 2)
                                    {
                                        break;
                                    }
                                    byte[] byteTmpResp = new byte[length];
                                    for (int g = 0; g < length; g++)
                                    {
                                        byteTmpResp[g] = response[d + 2];
                                        d++;
                                    }
                                    strBesAbr = Encoding.UTF8.GetString(byteTmpResp);
                                    break;
                                }
                            }

                        }

                        // read Persönliche Vd (EF.PD)
                        dad = 0; sad = 2; lenCmd = 7;
                        // The personal data go into responsePd and the VD into responseVd, in
                        // separate buffers. Both responses must still be intact when EgkResult is
                        // built below.
                        lenResPd = 1024;
                        command = new byte[7] { 0x00, 0xB0, 0x81, 0x00, 0x00, 0x00, 0x00 };
                        CT_data(portId, ref dad, ref sad, lenCmd, command, ref lenResPd, responsePd);
                        showResponse(responsePd, lenResPd, 9);

                        // Only the VD status below decides whether a record is built; pd takes
                        // this reply as it is, minus its last two bytes.
                        if (responsePd[lenResPd - 2] == 0x90)
                        {
                            int length = responsePd[lenResPd - 1];
                        }





                        // read Vd (EF.VD)
                        dad = 0; sad = 2; lenCmd = 7;
                        lenResVd = 1024;
                        command = new byte[7] { 0x00, 0xB0, 0x82, 0x00, 0x00, 0x00, 0x00 };
                        CT_data(portId, ref dad, ref sad, lenCmd, command, ref lenResVd, responseVd);
                        if (responseVd[lenResVd - 2] == 0x90 && responseVd[lenResVd - 1] == 0x00)
                        {
                            // If the PD reply was shorter than two bytes, this size is negative
                            // and creating the array throws into the catch at the end of the
                            // method.
                            byte[] pd = new byte[lenResPd - 2];
                            byte[] vd = new byte[lenResVd - 2];
                            Array.Copy(responsePd, pd, lenResPd - 2);
                            Array.Copy(responseVd, vd, lenResVd - 2);
                            // EgkResult receives both data parts, each without its status bytes:
                            // the personal data first, then the VD.
                            EgkResult egkDaten = new EgkResult(pd, vd);

                            StringBuilder strRes = new StringBuilder();
                            // If any object in these property chains is null, the access throws,
                            // and the exception goes to the catch at the end of the method.
                            strRes.Append(egkDaten.AllgemeineVersicherungsdaten.Versicherter.Versicherungsschutz.Kostentraeger.Name + ", ");
                            strRes.Append(egkDaten.AllgemeineVersicherungsdaten.Versicherter.Versicherungsschutz.Kostentraeger.Kostentraegerkennung + ", ");
                            strRes.Append(egkDaten.PersoenlicheVersichertendaten.Versicherter.Versicherten_ID + ", ");
                            strRes.Append(egkDaten.AllgemeineVersicherungsdaten.Versicherter.Zusatzinfos.GKV.Zusatzinfos_Abrechnung_GKV.WOP + ", ");
                            strRes.Append(egkDaten.AllgemeineVersicherungsdaten.Versicherter.Zusatzinfos.GKV.Versichertenstatus_RSA + ", ");
                            strRes.Append(egkDaten.AllgemeineVersicherungsdaten.Versicherter.Zusatzinfos.GKV.Rechtskreis + ", ");
                            strRes.Append(egkDaten.PersoenlicheVersichertendaten.Versicherter.Person.Titel + ", ");
                            strRes.Append(egkDaten.PersoenlicheVersichertendaten.Versicherter.Person.Vorname + ", ");
                            // Namenszusatz and Vorsatzwort share one field, separated by a space.
                            strRes.Append(egkDaten.PersoenlicheVersichertendaten.Versicherter.Person.Namenszusatz + " " + egkDaten.PersoenlicheVersichertendaten.Versicherter.Person.Vorsatzwort + ", ");
                            strRes.Append(egkDaten.PersoenlicheVersichertendaten.Versicherter.Person.Nachname + ", ");
                            strRes.Append(egkDaten.PersoenlicheVersichertendaten.Versicherter.Person.Geburtsdatum + ", ");
                            string street = egkDaten.PersoenlicheVersichertendaten.Versicherter.Person.StrassenAdresse.Strasse;
                            // A null or empty street selects the Postfach address instead, and the
                            // first field of that address is prefixed with "Postfach: ".
                            if (street == null || street.Length < 1)
                            {
                                strRes.Append("Postfach: " + egkDaten.PersoenlicheVersichertendaten.Versicherter.Person.PostfachAdresse.Postfach + ", ");
                                strRes.Append(egkDaten.PersoenlicheVersichertendaten.Versicherter.Person.PostfachAdresse.Land.Wohnsitzlaendercode + ", ");
                                strRes.Append(egkDaten.PersoenlicheVersichertendaten.Versicherter.Person.PostfachAdresse.Postleitzahl + ", ");
                                strRes.Append(egkDaten.PersoenlicheVersichertendaten.Versicherter.Person.PostfachAdresse.Ort + ", ");
                            }
                            else
                            {
                                strRes.Append(egkDaten.PersoenlicheVersichertendaten.Versicherter.Person.StrassenAdresse.Strasse + " " + egkDaten.PersoenlicheVersichertendaten.Versicherter.Person.StrassenAdresse.Hausnummer + ", ");
                                strRes.Append(egkDaten.PersoenlicheVersichertendaten.Versicherter.Person.StrassenAdresse.Land.Wohnsitzlaendercode + ", ");
                                strRes.Append(egkDaten.PersoenlicheVersichertendaten.Versicherter.Person.StrassenAdresse.Postleitzahl + ", ");
                                strRes.Append(egkDaten.PersoenlicheVersichertendaten.Versicherter.Person.StrassenAdresse.Ort + ", ");
                            }

                            strRes.Append(egkDaten.AllgemeineVersicherungsdaten.Versicherter.Versicherungsschutz.Ende + ", ");
                            // strZusAbr and strBesAbr come from the ZUs read of this round; they
                            // end the line, with no separator after strBesAbr.
                            strRes.Append(strZusAbr + ", ");
                            strRes.Append(strBesAbr);
                            strRes.Append("\n\r\n\r");
                           
                            // The line is sent with MSG.EGK_DATA, while the KVK path uses
                            // MSG.KVK_DATA, so the key tells which format the line has.
                            callHandler(EventType.ON_MSG, MSG.EGK_DATA, strRes.ToString());
                        }
                        else
                        {
                            // A VD status other than 90 00 ends the loop, which also skips the
                            // closing commands of this round.
                            StopTerminal(portId);
                            break;
                        }
                    }
                    //---------------------finish action ---------------------------
                    dad = 0; sad = 2; lenCmd = 4;
                    // These two commands run at the end of every round that did not break,
                    // whichever path was taken.
                    lenRes = 1024;
                    command = new byte[4] { 0x00, 0x0E, 0x00, 0x00 };
                    CT_data(portId, ref dad, ref sad, lenCmd, command, ref lenRes, response);
                    showResponse(response, lenRes, 11);

                    if (response[lenRes - 2] == 0x90)
                    {
                        int length = response[lenRes - 1];
                    }

                    //---------------------finish action ---------------------------
                    dad = 1; sad = 2; lenCmd = 4;
                    lenRes = 1024;
                    // This command is four bytes long, unlike the six-byte command with the same
                    // first two bytes in the KVK path.
                    command = new byte[4] { 0x20, 0x15, 0x01, 0x00 };
                    CT_data(portId, ref dad, ref sad, lenCmd, command, ref lenRes, response);
                    showResponse(response, lenRes, 12);

                    if (response[lenRes - 2] == 0x90)
                    {
                        int length = response[lenRes - 1];
                    }
                }
                // This is reached when the 200 rounds run out or a break ends the loop, and the
                // port is closed in both cases.
                StopTerminal(portId);
                return;
            }
            catch (Exception ex)
            {
                Log.Error(TAG, ex);
                StopTerminal(portId);
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        #endregion



        /// <summary>
        /// The result of CT_close is discarded.
        /// </summary>
        private static void StopTerminal(int portId)
        {
            CT_close(portId);
        }


        /// <summary>
        /// Returns true only when the CT-API result is 0 (OK).
        /// </summary>
        private bool checkCommand(sbyte cmdreturn)
        {
            if (cmdreturn == OK)
            {
                return true;
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// Builds the first size bytes as space-separated decimal numbers; for example, a 90 00
        /// status gives "144 0 ".
        /// </summary>
        private void showResponse(byte[] response, int size, int count)
        {
            string tmpStr = "";
            for (int i = 0; i < size; i++)
            {
                tmpStr = tmpStr + response[i].ToString() + " ";
            }
        }
    }
}
