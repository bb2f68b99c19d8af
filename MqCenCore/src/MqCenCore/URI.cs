using System;
using System.Globalization;
using System.Linq;

namespace MqCenCore
{
    public static class URI
    {
        /// <summary>
        /// The parts joined by single slashes; a leading slash of the first part is kept.
        /// </summary>
        public static string Combine(params string[] parts)
        {
            string joined = String.Join("/", parts.Where(p => !String.IsNullOrEmpty(p)).Select(p => p.Trim('/')));
            return parts.Length > 0 && parts[0] != null && parts[0].StartsWith("/") ? "/" + joined : joined;
        }
    }

    public static class Localization
    {
        /// <summary>
        /// The culture name (en-US) in a locale setting such as "en-US", "en_US" or "1033"; en-US
        /// when there is none.
        /// </summary>
        public static string ExtractCulture(string locale)
        {
            locale = (locale ?? "").Trim().Replace('_', '-');
            try
            {
                int lcid;
                CultureInfo culture = int.TryParse(locale, out lcid) ? new CultureInfo(lcid) : locale == "" ? null : new CultureInfo(locale);
                return culture == null || culture.Name == "" ? "en-US" : culture.Name;
            }
            catch (CultureNotFoundException)
            {
                return "en-US";
            }
        }
    }
}
