/*
 * Routes every event from views and models. CallHandler logs it, turns ON_ERROR into a message in
 * the main window and hands ON_MSG to OnMsg. OnMsg either starts a fresh model for the request,
 * opens a log window, or calls the one shared DakotaCmd instance. Models get this controller
 * through SetController before their work starts, so their reports come back into CallHandler
 * while the request is still running. Messages are shown only when the main window exists.
 */
using System;
using Terminal.Core;

namespace mivovel
{
    /// <summary>
    /// Receives the user's actions from the views and the results and errors of the models, starts
    /// the models and shows what they report in the main window.
    /// </summary>
    class Controller : IController
    {
        private static String TAG = typeof(Controller).Name;

        internal MainView mainView;
        internal GdtView gdtView;
        /// <summary>
        /// One instance for the controller's whole life, shared by all Dakota actions, unlike the
        /// models, which are created anew for each request.
        /// </summary>
        private DakotaCmd dakotaCmd = new DakotaCmd();

        #region views
        /// <summary>
        /// The window that Main runs: the GDT log view alone, or the main window.
        /// </summary>
        public IView CreateView(bool gdtViewOnly)
        {
            IView view;
            if (gdtViewOnly)
            {
                // Only the created view is stored; the other field stays null, which is why
                // ShowMessage checks mainView.
                view = gdtView = new GdtView();
            }
            else
            {
                view = mainView = new MainView();
            }
            // Set before returning, so the view can report actions as soon as Main shows it.
            view.SetController(this);
            return view;
        }

        private void ShowMessage(object text)
        {
            // In GDT-only mode mainView is null, so messages and errors go no further than the log
            // entry in CallHandler.
            if (mainView != null)
            {
                mainView.ShowMessage(Convert.ToString(text));
            }
        }
        #endregion

        #region handler
        public void CallHandler(EventType eventTyp, String msg, Object msgObject)
        {
            Log.Info(TAG, eventTyp + " : " + msg);
            switch (eventTyp)
            {
                case EventType.ON_MSG:
                    OnMsg(msg, msgObject);
                    break;
                case EventType.ON_ERROR:
                    ShowMessage(msgObject);
                    break;
                case EventType.ON_CLOSE:
                    // Only the window that Main runs reports to the controller; its close ends the
                    // message loop by itself.
                    break;
            }
        }

        private void OnMsg(String msg, Object msgObject)
        {
            switch (msg)
            {
                case MSG.GDT_LIST_START:
                    // The log view has nothing to report: closing it ends nothing.
                    gdtView = new GdtView();
                    // Each request opens a separate window with the log as it is at that moment;
                    // earlier windows stay open and the field keeps only the newest.
                    gdtView.Show();
                    break;
                case MSG.DTA_CREATE_BILL:
                    DTAModel dtaModel = new DTAModel();
                    // SetController comes before the work call so the model's reports, errors
                    // included, reach this controller.
                    dtaModel.SetController(this);
                    dtaModel.CreateBill();
                    break;
                case MSG.EGK_GET_DATA:
                    EGKTerminal egkTerminal = new EGKTerminal();
                    egkTerminal.SetController(this);
                    // The port id is read from the settings at each request, so a change applies
                    // to the next read.
                    egkTerminal.LoadDataFromTerminal(AppSettings.Get<int>(AppSettings.EGK_PORT_ID));
                    break;
                case MSG.BDT_CREATE_BDT:
                    BdtModel bdtModel = new BdtModel();
                    bdtModel.SetController(this);
                    bdtModel.CreateBDT();
                    break;
                case MSG.DAKOTA_READ_ZERTI_M:
                    dakotaCmd.CheckZerti();
                    break;
                case MSG.DAKOTA_ENCODE:
                    dakotaCmd.EncodeDTA();
                    break;
                case MSG.DAKOTA_INSTALL_M:
                    dakotaCmd.InstallDakota();
                    break;
                case MSG.DAKOTA_MAKE_NEW_ZERTI_M:
                    dakotaCmd.MakeKeyClear();
                    break;
                case MSG.DAKOTA_UPDATE_STAMMDATEN_M:
                    dakotaCmd.MakeStammdatenUpdate();
                    break;
                case MSG.DAKOTA_SET_VERSAND_DIR:
                    dakotaCmd.SetVersandArt();
                    break;
                case MSG.DAKOTA_BACKUP_DATA:
                    dakotaCmd.SaveKey();
                    break;
                case MSG.DAKOTA_START_OPTION_MENU_M:
                    dakotaCmd.StartSettingScreen();
                    break;
                case MSG.DAKOTA_BACKUP_DATA_M:
                    dakotaCmd.BackUp();
                    break;
                case MSG.DAKOTA_RESTORE_M:
                    dakotaCmd.Restore();
                    break;
                default:
                    // Any key not listed, such as BdtModel's BDT_FINISH, is shown as text in the
                    // main window.
                    ShowMessage(msgObject);
                    break;
            }
        }
        #endregion
    }
}
