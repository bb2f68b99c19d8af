using System.Collections;
using System.Linq;
using System.Reflection;

namespace MqUtilsNET
{
    /// <summary>
    /// Reads property values of objects by name.
    /// </summary>
    public static class ObjectPropertiesCollection
    {
        /// <summary>
        /// True for a collection other than a string.
        /// </summary>
        public static bool IsList(object value)
        {
            return value is IEnumerable && !(value is string);
        }

        /// <summary>
        /// The value at a dotted path of properties ("A.B") from the object; null when a step is
        /// missing or null.
        /// </summary>
        public static object GetPropValue(string dottedPropertyName, object sourceObject)
        {
            object value = sourceObject;
            foreach (string name in dottedPropertyName.Split('.'))
            {
                if (value == null)
                    return null;
                PropertyInfo prop = value.GetType().GetProperty(name);
                if (prop == null)
                    return null;
                value = prop.GetValue(value, null);
            }
            return value;
        }

        /// <summary>
        /// The first item of the collection as text; "" when it is empty.
        /// </summary>
        public static object FirstInCollection(object sourceObject, PropertyInfo property, object collectionValue)
        {
            object first = ((IEnumerable)collectionValue).Cast<object>().FirstOrDefault();
            return first == null ? "" : first.ToString();
        }
    }
}
