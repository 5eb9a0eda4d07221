/*
 * Creates a bill from parsed XML data and reports the outcome to the handler. The DTA_STATUS
 * setting, which defaults to 0, sets the test indicator and picks the wording of the success
 * message.
 */
using System;
using Terminal.Core;

namespace mivovel
{
    class DTAModel : IModel
    {
        private static String TAG = typeof(DTAModel).Name;

        public DTAModel()
        {
        }

        public void CreateBill()
        {
            try
            {
                DtaDataObject dtaData = new XMLParser().createDataObject();
                FillDataO fData = new FillDataO();
                int dtaStatus = AppSettings.Get<int>(AppSettings.DTA_STATUS, 0);
                fData.setTestIndikator(dtaStatus);
                var result = fData.splitDataObject(dtaData);

                Log.Info(TAG, "is running : " + result);

                // A false result is only logged; no message is sent to the handler.
                if (result)
                {
                    var type = "";
                    // 2 is reported as a real file and 1 as a trial file; 0 and any other value
                    // are reported as a test file.
                    if (dtaStatus ==2)
                        type = " als Echtdatei";
                    else if(dtaStatus == 1)
                        type = " als Erprobungsdatei";
                    else
                        type = " als Testdatei";

                    this.callHandler(EventType.ON_MSG, MSG.DTA_SUCCESS, "Die Rechnung wurde" + type + " erfolgreich ersstellt.");
                }
            }
            catch(Exception e)
            {
                Log.Error(TAG, e);
                this.callHandler(EventType.ON_ERROR, MSG.DTA, "Die Rechnung konnte nicht erstellt werden.");
            }
        }
    }
}
