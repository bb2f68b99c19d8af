using System;
using System.Collections.Generic;

namespace MqCenCore
{
    /// <summary>
    /// Values the application sets at start and reads anywhere, by name (any case).
    /// </summary>
    public static class GlobalVariables
    {
        public static Dictionary<string, object> Variables { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The value as text; "" when it is not set.
        /// </summary>
        public static string Get(string key)
        {
            object value;
            lock (Variables)
                return Variables.TryGetValue(key, out value) ? MqUtilsNET.MqCenUtils.IfNull(value) : "";
        }

        public static void Set(string key, object value)
        {
            lock (Variables)
                Variables[key] = value;
        }
    }
}
