/*
 * A base form that reports its own closing to the controller, passing a reason text and the
 * window's top-left position, and then drops the controller.
 */
using System;
using System.Drawing;
using System.Windows.Forms;


namespace mivovel
{
    #region construcor destructor
    public class IView : Form
    {
        public Point mLocation { get; set; }

        private IController controller;


        public IView()
        {
            FormClosing += new FormClosingEventHandler(Form_FormClosing);
        }


        #endregion

        #region onCloseEvent
        public void Form_FormClosing(object sender, FormClosingEventArgs e)
        {

            // The reason string depends on CloseReason, and every case sends ON_CLOSE with the
            // same position.
            if(e.CloseReason == CloseReason.UserClosing)
            {    
                callHandler(EventType.ON_CLOSE, "UserClosing", new Point(this.Left, this.Top));
                Log.Info("#####", "UserClosing"); 

            }
            else if(e.CloseReason == CloseReason.WindowsShutDown)
            {
                Log.Info("#####", "WindowsShutDown");
                callHandler(EventType.ON_CLOSE, "WindowsShutDown", new Point(this.Left, this.Top));
            }
            else
            {
                callHandler(EventType.ON_CLOSE, "other event", new Point(this.Left, this.Top));
            }
   
            // The controller is cleared after the report, so callHandler ignores any later call
            // until SetController is called again.
            controller = null;

            
        }
       
        #endregion
        #region controller

        public void SetController(IController cont)
        {
            controller = cont;
        }

        /// <summary>
        /// Unlike IModel.callHandler, this method drops the event when no controller is set.
        /// </summary>
        internal void callHandler(EventType eventTyp, String msg, Object msgObject)
        {
            if (controller != null)
            {
                controller.CallHandler(eventTyp, msg, msgObject);
            }

        }
        #endregion



        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(IView));
            this.SuspendLayout();
            // 
            // IView
            // 
            this.ClientSize = new System.Drawing.Size(284, 262);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "IView";
            this.Load += new System.EventHandler(this.IView_Load);
            this.ResumeLayout(false);

        }

        private void IView_Load(object sender, EventArgs e)
        {
            

        }

    }
}
