using System.Web.Script.Serialization;

namespace MqCenCore
{
    /// <summary>
    /// One condition of a query: a field, how it compares (=, &lt;&gt;, &lt;, &gt;, &lt;=, &gt;=,
    /// Like) and the value, joined to the condition before it by AND or OR.
    /// </summary>
    public class ConditionExpression
    {
        public int FieldID { get; set; }
        public string Operator { get; set; } = "=";
        public string Value { get; set; } = "";
        public string Join { get; set; } = "AND";

        /// <summary>
        /// The field's column, when the condition was made from the field itself.
        /// </summary>
        [ScriptIgnore]
        internal string FieldName { get; set; }
    }
}
