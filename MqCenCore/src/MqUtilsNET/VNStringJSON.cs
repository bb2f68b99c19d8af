/*
 * Converts objects to and from JSON text with Newtonsoft.Json's default settings. The display
 * variant only adds indentation.
 */
using Newtonsoft.Json;

namespace MqUtilsNET
{
    public static partial class VNString
    {
        public static string JSON_Serialize(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public static string JSON_Serialize_ForDisplay(object value)
        {
            return JsonConvert.SerializeObject(value, Formatting.Indented);
        }

        /// <summary>
        /// The object that the JSON text describes.
        /// </summary>
        public static T JSON_Deserialize<T>(this string json)
        {
            // As an extension method, this can be called as text.JSON_Deserialize<T>().
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
