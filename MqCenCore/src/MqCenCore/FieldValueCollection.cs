using System;
using System.Collections.Generic;
using System.Linq;

using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// A field named in code: its ID and its column name. It reads as its name where a builder
    /// takes a column name.
    /// </summary>
    public class DeclaredDtsField
    {
        public DeclaredDtsField(int id, string name)
        {
            ID = id;
            Name = name;
        }

        public int ID { get; }
        public string Name { get; }

        public string GID
        {
            get { return Name; }
        }

        public static implicit operator string(DeclaredDtsField field)
        {
            return field.Name;
        }
    }

    public class FieldValue
    {
        public int FieldID { get; set; }
        public object Value { get; set; }
        public string Notes { get; set; } = "";

        public string ValueS
        {
            get { return MqCenUtils.IfNull(Value); }
        }

        public int ValueL
        {
            get { return MqCenUtils.IfNullL(Value); }
        }
    }

    /// <summary>
    /// Field values of one project's record, to read or to save.
    /// </summary>
    public partial class FieldValueCollection
    {
        private readonly VNProject _project;

        public FieldValueCollection(VNProject project)
        {
            _project = project;
        }

        public List<FieldValue> List { get; } = new List<FieldValue>();

        public void Add(DeclaredDtsField field, object value, string notes = "")
        {
            Add(field.ID, value, notes);
        }

        public void Add(Field field, object value, string notes = "")
        {
            Add(field.ID, value, notes);
        }

        /// <summary>
        /// A field given again takes the new value.
        /// </summary>
        public void Add(int fieldID, object value, string notes = "")
        {
            Remove(fieldID);
            List.Add(new FieldValue { FieldID = fieldID, Value = value, Notes = notes });
        }

        public FieldValue Get(DeclaredDtsField field)
        {
            return Get(field.ID);
        }

        public FieldValue Get(int fieldID)
        {
            return List.Find(v => v.FieldID == fieldID);
        }

        public string GetValueS(DeclaredDtsField field)
        {
            return GetValueS(field.ID);
        }

        public string GetValueS(Field field)
        {
            return GetValueS(field.ID);
        }

        public string GetValueS(int fieldID)
        {
            FieldValue value = Get(fieldID);
            return value == null ? "" : value.ValueS;
        }

        public int GetValueL(DeclaredDtsField field)
        {
            FieldValue value = Get(field.ID);
            return value == null ? 0 : value.ValueL;
        }

        public void Remove(DeclaredDtsField field)
        {
            Remove(field.ID);
        }

        public void Remove(int fieldID)
        {
            List.RemoveAll(v => v.FieldID == fieldID);
        }

        /// <summary>
        /// The values as column name and value to write: choice names become their IDs, and a
        /// field the project does not have is left out with a warning.
        /// </summary>
        internal List<KeyValuePair<string, object>> ToColumns()
        {
            List<KeyValuePair<string, object>> columns = new List<KeyValuePair<string, object>>();
            foreach (FieldValue value in List)
            {
                Field field = _project.Fields.GetField(value.FieldID);
                if (field == null)
                {
                    MqEventLog.LogWarning("FieldValueCollection, field " + value.FieldID + " is not in project " + _project.Name);
                    continue;
                }
                object dbValue = value.Value;
                if (dbValue is Enum)
                    dbValue = Convert.ToInt32(dbValue);
                // "<mqnull>" clears the field.
                if (dbValue is string && (string)dbValue == "<mqnull>")
                    dbValue = null;
                if (field.DataType == DataType.SingleChoice && dbValue is string && (string)dbValue != "")
                {
                    int id = ChoiceID(field, (string)dbValue);
                    if (id == ChoiceTable.ID_NotFound)
                        MqEventLog.LogWarning("FieldValueCollection, " + dbValue + " is not a choice of " + field.Name);
                    dbValue = id == ChoiceTable.ID_NotFound ? null : (object)id;
                }
                // SQL Server reads date text (ISO 8601 too) into a date column itself; MariaDB does not.
                if (field.DataType == DataType.DateTime && dbValue is string && (string)dbValue != "")
                    dbValue = DateTime.Parse((string)dbValue, System.Globalization.CultureInfo.InvariantCulture);
                if (dbValue is string && (string)dbValue == "" && field.DataType != DataType.Text)
                    dbValue = null;
                columns.Add(new KeyValuePair<string, object>(field.Name, dbValue));
            }
            return columns;
        }

        /// <summary>
        /// The ID of a single choice given by ID or name, ChoiceTable.ID_NotFound when it is none. A
        /// user's location may be given by its full name (VNLocation.ResolveFullName), an
        /// organization (a users record) by its name.
        /// </summary>
        internal int ChoiceID(Field field, string text)
        {
            int id = field.ConvertToChoiceIDIfNeeded(text);
            if (id == ChoiceTable.ID_NotFound && field.ID == UserAccount.DtsFields.Location.ID)
                id = _project.Session.Locations.FirstWithFullName(text)?.ID ?? id;
            if (id == ChoiceTable.ID_NotFound && field.ID == UserAccount.DtsFields.Organization.ID)
                id = _project.Session.Organizations.Get(text)?.ID ?? id;
            return id;
        }
    }
}
