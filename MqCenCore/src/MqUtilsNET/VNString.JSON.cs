using System.Web.Script.Serialization;

namespace MqUtilsNET
{
    public static partial class VNString
    {
        /// <summary>
        /// The object as JSON (JavaScriptSerializer, without a length limit).
        /// </summary>
        public static string JSON_Serialize(object value)
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(value);
        }
    }
}
