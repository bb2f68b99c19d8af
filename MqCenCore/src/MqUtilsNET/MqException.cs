using System;

namespace MqUtilsNET
{
    /// <summary>
    /// An error the program raises itself.
    /// </summary>
    public class MqException : Exception
    {
        public MqException(string message) : base(message)
        {
        }

        public MqException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
