using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    public partial class FieldValueCollection
    {
        /// <summary>
        /// Adds the values as they came (a field given again takes the new value).
        /// </summary>
        public void Add(IEnumerable<FieldValue> values)
        {
            foreach (FieldValue value in values.ToList())
                Add(value.FieldID, value.Value, value.Notes ?? "");
        }

        /// <summary>
        /// "ID=value;..." for the log; with quoted, the values in double quotes.
        /// </summary>
        public string ToStringIDs(bool quoted)
        {
            return String.Join(";", List.Select(v => v.FieldID + "=" + (quoted ? "\"" + v.ValueS + "\"" : v.ValueS)));
        }

        /// <summary>
        /// The values as a JSON object whose properties are the fields' names.
        /// </summary>
        public string ToJSON(DtsFieldDef.JSONPropertyMapping mapping)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            foreach (FieldValue value in List)
            {
                Field field = _project.Fields.GetField(value.FieldID);
                values[field == null ? value.FieldID.ToString() : field.Name] = value.Value;
            }
            return VNString.JSON_Serialize(values);
        }

        /// <summary>
        /// Why the values cannot be written, one sentence each: a field the project lacks, a
        /// choice that is not in the field's list, a number or date that is not one; "" when all
        /// are valid.
        /// </summary>
        public string Validate()
        {
            List<string> errors = new List<string>();
            foreach (FieldValue value in List)
            {
                Field field = _project.Fields.GetField(value.FieldID);
                string text = value.ValueS;
                if (field == null)
                    errors.Add("Field " + value.FieldID + " is not in " + _project.Name + ".");
                else if (text == "" || value.Value is DateTime || value.Value is Enum || (value.Value != null && value.Value.GetType().IsPrimitive) || value.Value is decimal)
                    continue;
                else if (field.DataType == DataType.SingleChoice && ChoiceID(field, text) == ChoiceTable.ID_NotFound)
                    errors.Add(text + " is not a choice of " + field.Name + ".");
                else if ((field.DataType == DataType.Number || field.DataType == DataType.Integer || field.DataType == DataType.Long) && !MqCenUtils.IsNumeric(text))
                    errors.Add(text + " is not a number for " + field.Name + ".");
                else if (field.DataType == DataType.DateTime && MqCenUtils.IfNullDate(text) == DateTime.MinValue)
                    errors.Add(text + " is not a date for " + field.Name + ".");
            }
            return String.Join(" ", errors);
        }

        /// <summary>
        /// Whether the value is the one stored (a choice given by name compares by its ID).
        /// </summary>
        internal bool IsSameAsStored(FieldValue value, object stored)
        {
            Field field = _project.Fields.GetField(value.FieldID);
            string text = value.Value is Enum ? Convert.ToInt32(value.Value).ToString() : value.ValueS;
            if (field != null && field.DataType == DataType.SingleChoice && text != "")
                text = ChoiceID(field, text).ToString();
            string storedText = stored is decimal ? ((decimal)stored).ToString(CultureInfo.InvariantCulture) : MqCenUtils.IfNull(stored);
            if (MqCenUtils.IsNumeric(text) && MqCenUtils.IsNumeric(storedText))
                return MqCenUtils.IfNullCurrency(text) == MqCenUtils.IfNullCurrency(storedText);
            return text == storedText;
        }
    }
}
