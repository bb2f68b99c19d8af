using System;
using System.Security.Cryptography;
using System.Text;

namespace MqUtilsNET
{
    public static partial class MqCenUtils
    {
        /// <summary>
        /// A stored secret in clear: the stored text is the Base64 of the secret protected for the
        /// service's user account (ProtectedData, CurrentUser scope).
        /// </summary>
        public static string Decrypt(string encrypted)
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(encrypted), null, DataProtectionScope.CurrentUser));
        }
    }
}
