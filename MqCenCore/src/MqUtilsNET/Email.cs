using System;
using System.Text.RegularExpressions;

namespace MqUtilsNET
{
    /// <summary>
    /// E-mail address text.
    /// </summary>
    public static class Email
    {
        /// <summary>
        /// Splits "Name &lt;address&gt;" or a plain address into name and address; both are empty
        /// for an empty entry.
        /// </summary>
        public static void Parse(string input, ref string name, ref string email)
        {
            string text = (input ?? "").Trim();
            Match named = Regex.Match(text, @"^(.*?)\s*<([^<>]+)>$");
            if (named.Success)
            {
                name = named.Groups[1].Value.Trim().Trim('"');
                email = named.Groups[2].Value.Trim();
            }
            else
            {
                name = "";
                email = text;
            }
        }
    }
}
