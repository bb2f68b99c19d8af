/*
 * Converts database values that may be null, DBNull or empty text into strings, ints, decimals,
 * dates and booleans, giving "", 0, DateTime.MinValue or false for those. Parse and conversion
 * failures are caught and give the same fallback instead of throwing. The remaining helpers quote
 * SQL Server names, join dates with times, unprotect stored secrets and look up recordset fields.
 */
using System;
using System.Globalization;

namespace MqUtilsNET
{
    /// <summary>
    /// Null-tolerant conversions of database values, used wherever rows are read.
    /// </summary>
    public static partial class MqCenUtils
    {
        public static bool IsNullOrEmpty(object value)
        {
            // Empty text counts as empty too, so callers below treat "" like null.
            return value == null || value == DBNull.Value || value.ToString() == "";
        }

        public static string IfNull(this object value)
        {
            return (value == null || value == DBNull.Value) ? "" : value.ToString();
        }

        public static int IfNullL(this object value)
        {
            if (IsNullOrEmpty(value))
                return 0;
            try
            {
                // A true bool gives -1, following the Access convention that IfNullBoolean also
                // accepts.
                if (value is bool)
                    return (bool)value ? -1 : 0;
                if (value is string)
                    return (int)Math.Truncate(double.Parse((string)value, NumberStyles.Any, CultureInfo.InvariantCulture));
                // Other types go through Convert, which rounds to even: a double 2.5 gives 2 and
                // 3.5 gives 4, unlike the truncation for text. An unconvertible type or an
                // overflow throws, and the catch returns 0.
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public static decimal IfNullCurrency(object value)
        {
            if (IsNullOrEmpty(value))
                return 0;
            try
            {
                return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public static DateTime IfNullDate(object value)
        {
            if (IsNullOrEmpty(value))
                return DateTime.MinValue;
            if (value is DateTime)
                return (DateTime)value;
            DateTime result;
            // Invariant culture is tried first; the current culture is only the fallback.
            if (DateTime.TryParse(value.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out result) ||
                DateTime.TryParse(value.ToString(), out result))
                return result;
            return DateTime.MinValue;
        }

        /// <summary>
        /// True for true, any non-zero number (Access stores True as -1), "true" and "yes".
        /// </summary>
        public static bool IfNullBoolean(object value)
        {
            if (IsNullOrEmpty(value))
                return false;
            if (value is bool)
                return (bool)value;
            string text = value.ToString().Trim().ToLowerInvariant();
            double number;
            // Numeric text decides by zero or not, so "-1" and "2" are true and "0.0" is false.
            if (double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out number))
                return number != 0;
            return text == "true" || text == "yes";
        }

        public static bool IsNumeric(string value)
        {
            double number;
            return double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out number);
        }

        /// <summary>
        /// The name in SQL Server's brackets, with "]" doubled; a name already in brackets is kept.
        /// </summary>
        public static string BracketString(string name)
        {
            if (name == null)
                name = "";
            // Only a name that both starts with "[" and ends with "]" is kept as is, so it is not
            // bracketed twice.
            if (name.StartsWith("[") && name.EndsWith("]"))
                return name;
            // For example, a]b becomes [a]]b].
            return "[" + name.Replace("]", "]]") + "]";
        }

        public static DateTime MergeDateAndTime(DateTime date, DateTime time)
        {
            // The day comes from date and the time of day from time; any time part of date is
            // dropped.
            return date.Date + time.TimeOfDay;
        }

        /// <summary>
        /// A secret stored protected for the service's user account (the base64 of its
        /// data-protection blob, CurrentUser scope) as plain text; "" when it cannot be read.
        /// </summary>
        public static string Decrypt(string value)
        {
            if (IsNullOrEmpty(value))
                return "";
            try
            {
                // No extra entropy is passed, so only a blob protected without entropy by the same
                // user account can be read.
                byte[] plain = System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(value), null,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                // The unprotected bytes are read as UTF-8 text.
                return System.Text.Encoding.UTF8.GetString(plain);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return "";
            }
        }

        public static bool FieldExistsInRec(ADODB.Recordset recordset, string fieldName)
        {
            foreach (ADODB.Field field in recordset.Fields)
            {
                if (String.Equals(field.Name, fieldName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
