namespace MqUtilsNET
{
    public static partial class VNString
    {
        /// <summary>
        /// A SQL string literal: the text in single quotes, with inner quotes doubled.
        /// </summary>
        public static string SurroundSingleQuote(string value)
        {
            return "'" + (value ?? "").Replace("'", "''") + "'";
        }

        /// <summary>
        /// Wraps a CSV value in wrapChar, doubling any wrapChar inside; no wrapChar leaves the value.
        /// </summary>
        public static string QuoteValue(string value, string wrapChar)
        {
            if (string.IsNullOrEmpty(wrapChar))
                return value;
            return wrapChar + (value ?? "").Replace(wrapChar, wrapChar + wrapChar) + wrapChar;
        }
    }
}
