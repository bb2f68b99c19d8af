using System;
using System.Globalization;

namespace MqSQL10
{
    /// <summary>
    /// Writes values as SQL literals for a WHERE clause.
    /// </summary>
    public class CMqSQLWhereHelper
    {
        public const int FIELD_TYPE_DATE = 8;
        public const int FIELD_TYPE_TIME = 101;

        /// <summary>
        /// A date (type 8) gives its day, a time (type 101) its time of day on SQL Server's base
        /// date 1900-01-01, both quoted. The value is text in the current culture; "" when it is not
        /// a date or the type is neither.
        /// </summary>
        public string FormatValue(string value, int fieldType, CyneZo.VNDataStore.Providers provider)
        {
            DateTime date;
            if (!DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.None, out date))
                return "";
            if (fieldType == FIELD_TYPE_DATE)
                return "'" + date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "'";
            if (fieldType == FIELD_TYPE_TIME)
                return "'1900-01-01 " + date.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "'";
            return "";
        }
    }
}
