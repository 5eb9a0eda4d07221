/*
 * Runs one BDT export per call: it parses the configured XML file, builds the BDT text, writes it
 * and then the creator's check log, and reports the outcome to the controller through callHandler
 * as ON_ERROR or ON_MSG.
 */
using System;
using Terminal.Core;

namespace mivovel
{
    /// <summary>
    /// BDT export: the XML export at BDT_INPUT_PATH goes through BdtParser and BdtCreator into the
    /// BDT file at BDT_OUTPUT_PATH, with the check log beside it.
    /// </summary>
    class BdtModel : IModel
    {
        private static String TAG = typeof(BdtModel).Name;

        public BdtModel()
        {
        }

        public void CreateBDT()
        {
            try
            {
                string inputPath = AppSettings.Get(AppSettings.BDT_INPUT_PATH);
                BdtData bdtData = new BdtParser().ParseXml(inputPath);
                if (bdtData == null)
                {
                    this.callHandler(EventType.ON_ERROR, MSG.BDT_ERROR, "Die XML-Datei \"" + inputPath + "\" konnte nicht gelesen werden.");
                    return;
                }

                BdtCreator creator = new BdtCreator();
                string bdt = creator.createBDT(bdtData);
                string outputPath = AppSettings.Get(AppSettings.BDT_OUTPUT_PATH);
                // An empty BDT text counts as a failure and, by short-circuit, is never written;
                // the check log follows only a successful write.
                if (bdt.Length == 0 || !creator.WriteFile(bdt, outputPath))
                {
                    this.callHandler(EventType.ON_ERROR, MSG.BDT_ERROR, "Die BDT-Datei konnte nicht erstellt werden.");
                    return;
                }
                creator.WriteLogFile(outputPath, creator.ReadLogData());

                this.callHandler(EventType.ON_MSG, MSG.BDT_FINISH, "Die BDT-Datei wurde unter \"" + outputPath + "\" gespeichert.");
            }
            catch (Exception e)
            {
                // Exceptions are only logged, so the controller receives no event for them.
                Log.Error(TAG, e);
            }
        }
    }
}
