using System;

namespace MqUtilsNET
{
    /// <summary>
    /// An error the program raises itself; Wrap gives any exception in this form, its message kept.
    /// </summary>
    public class MqException : Exception
    {
        public MqException(string message) : base(message)
        {
        }

        public MqException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// The exception itself when it is one already, else a new one holding it.
        /// </summary>
        public static MqException Wrap(Exception ex)
        {
            return ex as MqException ?? new MqException(ex.Message, ex);
        }
    }
}
