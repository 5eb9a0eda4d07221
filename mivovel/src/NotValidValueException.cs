using System;

namespace mivovel
{
    /// <summary>
    /// Thrown when the invoice data has errors; the message is the list of errors.
    /// </summary>
    class NotValidValueException : Exception
    {
        public NotValidValueException(string message) : base(message)
        {
        }
    }
}
