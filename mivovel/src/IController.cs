using System;

namespace mivovel
{
    /// <summary>
    /// Receives everything that models and views report: msg is an MSG key, msgObject its data.
    /// </summary>
    public interface IController
    {
        void CallHandler(EventType eventTyp, String msg, Object msgObject);
    }
}
