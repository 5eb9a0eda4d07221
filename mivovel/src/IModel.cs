/*
 * A base for models that report events to a controller; callHandler forwards to it without a null
 * check, so SetController must be called first.
 */
using System;

namespace mivovel
{
    public abstract class IModel
    {
        private IController controller;

        #region controller
        public void SetController(IController cont)
        {
            controller = cont;
        }
        internal void callHandler(EventType eventTyp, String msg, Object msgObject)
        {
            controller.CallHandler(eventTyp, msg, msgObject);
        }
        #endregion

    }
}
