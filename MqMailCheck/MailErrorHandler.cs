/*
 * Classifies a failure response from a mail server by searching its text for dotted status code
 * strings, each mapped to a severity. The constructor fills the code table once, and GetErrorType
 * then scans the keys and returns the severity of the first key found in the text, or None.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MqMailCheck
{
    internal class MailErrorHandler
    {
        /// <summary>
        /// Maps each dotted code string to its severity. The keys are matched as plain substrings
        /// of the response text, never parsed.
        /// </summary>
        Dictionary<string, ErrorType> _errorCodes;

        /// <summary>
        /// None is 0, so an ErrorType that was never assigned reads as None.
        /// </summary>
        public enum ErrorType
        {
            Critical = 2,
            Light = 1,
            None = 0
        }
     
        public MailErrorHandler()
        {
            InitializeErrorCodes();
        }

        /// <summary>
        /// Initializes the diferent error type codes
        /// </summary>
        private void InitializeErrorCodes() 
        {
            // Dictionary.Add throws on a duplicate key, so this method must run only once per
            // instance; the constructor is its only caller here.
            if (_errorCodes == null)
            {
                _errorCodes = new Dictionary<string, ErrorType>();
            }

            // * Critical error messages
            _errorCodes.Add("4.2.1", ErrorType.Critical);

            // * Critical error messages
            _errorCodes.Add("4.5.0", ErrorType.Critical);
            _errorCodes.Add("4.5.1", ErrorType.Critical);
            _errorCodes.Add("4.5.2", ErrorType.Critical);

            // * Critical error messages
            _errorCodes.Add("5.0.0", ErrorType.Critical);
            _errorCodes.Add("5.0.1", ErrorType.Critical);
            _errorCodes.Add("5.0.2", ErrorType.Critical);
            _errorCodes.Add("5.0.3", ErrorType.Critical);
            _errorCodes.Add("5.0.4", ErrorType.Critical);

            // * Critical error messages
            _errorCodes.Add("5.5.0", ErrorType.Critical);
            _errorCodes.Add("5.5.1", ErrorType.Critical);
            _errorCodes.Add("5.5.2", ErrorType.Critical);
            _errorCodes.Add("5.5.3", ErrorType.Critical);
            _errorCodes.Add("5.5.4", ErrorType.Critical);

            // * Light error messages
            _errorCodes.Add("1.1.0", ErrorType.Light);
            _errorCodes.Add("1.2.0", ErrorType.Light);

            // * Light error messages
            _errorCodes.Add("2.5.0", ErrorType.Light);
            _errorCodes.Add("2.5.1", ErrorType.Light);

            // * Light error messages
            _errorCodes.Add("3.0.1", ErrorType.Light);
            _errorCodes.Add("3.0.2", ErrorType.Light);
        }

        /// <summary>
        /// Find the delivery status code inside the fail response to determine the type of fail
        /// </summary>
        /// <param name="responseText"></param>
        /// <returns></returns>
        public ErrorType GetErrorType(string responseText)
        {
            ErrorType errorType = ErrorType.None;

            foreach (string key in _errorCodes.Keys)
            {
                // The test is a substring match, so a code counts only if it appears exactly as
                // written: "Error 5.5.1 user unknown" yields Critical, and text with no listed
                // code leaves None. If the text holds several codes, the first one met in the
                // dictionary's enumeration wins. A null responseText throws here.
                if (responseText.Contains(key))
                {
                    errorType = _errorCodes[key];
                    break;
                }
            }

            return errorType;
        }
    }
}
