using System;
using System.Collections.Generic;
using System.Linq;

using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// How a record is written and what came of it.
    /// </summary>
    public class UpdatableDtsRecord
    {
        public class UpdateParams
        {
            /// <summary>
            /// Write only the values that differ from the stored ones.
            /// </summary>
            public bool CheckFieldsChangedBeforeSaving { get; set; }

            /// <summary>
            /// Write a value only into a field that is empty now.
            /// </summary>
            public bool OnlySaveFieldsIfEmptyInTheDB { get; set; }
        }

        public class UpdateResults
        {
            /// <summary>
            /// Why the record was not written; "" when it was.
            /// </summary>
            public string Message { get; set; } = "";
            public int FieldsChanged { get; set; }
        }
    }

    public partial class DtsRecordCollection
    {
        /// <summary>
        /// Field 1 stands for the record ID wherever fields to search are given.
        /// </summary>
        public const int FIELD_RECORD_ID = 1;

        /// <summary>
        /// The lowest ID of the records whose value in any of the fields is the key (the view's
        /// search fields when none are given), also meeting additionalWhere (SQL); -5555 when none.
        /// </summary>
        public int GetID(int viewID, int[] searchInFields, string matchKey, string additionalWhere)
        {
            int[] ids = GetIDs(viewID, searchInFields, matchKey, additionalWhere);
            return ids.Length > 0 ? ids.Min() : ChoiceTable.ID_NotFound;
        }

        public int[] GetIDs(int viewID, int[] searchInFields, string matchKey)
        {
            return GetIDs(viewID, searchInFields, matchKey, "");
        }

        /// <summary>
        /// The IDs of the records whose value in any of the fields is the key: a choice field
        /// matches the choice's name or ID, a number field only a number.
        /// </summary>
        public int[] GetIDs(int viewID, int[] searchInFields, string matchKey, string additionalWhere)
        {
            if (searchInFields == null || searchInFields.Length == 0)
                searchInFields = viewID > 0 ? new WebView(_project, viewID).Fields.Where(f => f.CanQueryBy).Select(f => f.ID).ToArray() : new[] { FIELD_RECORD_ID };
            SortedSet<int> ids = new SortedSet<int>();
            foreach (int fieldID in searchInFields)
            {
                string column;
                object value = KeyFor(fieldID, matchKey, out column);
                if (column == null)
                    continue;
                SQLStatementBuilder st = new SQLStatementBuilder();
                if (value is int)
                    st.AddEqualCondition(column, (int)value);
                else
                    st.AddEqualCondition(column, (string)value);
                if (!String.IsNullOrWhiteSpace(additionalWhere))
                    st.AndToAllWhere(additionalWhere);
                ids.UnionWith(GetIDs(st));
            }
            return ids.ToArray();
        }

        /// <summary>
        /// The first record found by the fields in their order, or null.
        /// </summary>
        public DtsRecord GetRecordWithAnyKey(string matchKey, int[] searchInFields)
        {
            if (String.IsNullOrEmpty(matchKey))
                return null;
            foreach (int fieldID in searchInFields)
            {
                int[] ids = GetIDs(0, new[] { fieldID }, matchKey);
                if (ids.Length > 0)
                    return GetRecord(ids[0]);
            }
            return null;
        }

        /// <summary>
        /// The column to compare and the key as it is stored there; no column when the field
        /// cannot hold the key.
        /// </summary>
        private object KeyFor(int fieldID, string key, out string column)
        {
            column = null;
            Field field = fieldID == FIELD_RECORD_ID ? null : _project.Fields.GetField(fieldID);
            if (fieldID == FIELD_RECORD_ID || (field != null && field.Name == "nID"))
            {
                if (!MqCenUtils.IsNumeric(key))
                    return null;
                column = "nID";
                return MqCenUtils.IfNullL(key);
            }
            if (field == null)
                return null;
            switch (field.DataType)
            {
                case DataType.SingleChoice:
                    int id = field.ConvertToChoiceIDIfNeeded(key);
                    if (id == ChoiceTable.ID_NotFound)
                        return null;
                    column = field.Name;
                    return id;
                case DataType.Text:
                    column = field.Name;
                    return key;
                default:
                    if (!MqCenUtils.IsNumeric(key))
                        return null;
                    column = field.Name;
                    return key;
            }
        }
    }

    public partial class DtsRecord
    {
        /// <summary>
        /// Whether field values read give a choice's ID (else its name).
        /// </summary>
        public bool GetChoiceFieldValueAsID { get; set; } = true;

        /// <summary>
        /// The session's user may read the record: records carry no rights of their own, so
        /// every record that exists.
        /// </summary>
        public bool IsAccessibleToMe
        {
            get { return Row != null; }
        }

        /// <summary>
        /// The value, a single choice as its name.
        /// </summary>
        private object ChoiceNameOf(int fieldID)
        {
            object value = GetFieldValue(fieldID);
            Field field = Project.Fields.GetField(fieldID);
            return field != null && field.DataType == DataType.SingleChoice && value != null ? field.ConvertToChoiceNameIfNeeded(MqCenUtils.IfNull(value)) : value;
        }

        /// <summary>
        /// Field 33 counts the record's revisions.
        /// </summary>
        public const int FIELD_REVISION = 33;

        public int GetRevision()
        {
            return MqCenUtils.IfNullL(GetFieldValue(FIELD_REVISION));
        }

        /// <summary>
        /// The fields' values as JSON, by field name.
        /// </summary>
        public string GetJSON(int[] fieldIDs)
        {
            return Row == null ? "" : GetFieldValues(fieldIDs).ToJSON(DtsFieldDef.JSONPropertyMapping.FieldName);
        }

        /// <summary>
        /// Checks the values and writes them; when one is not valid nothing is written and
        /// results.Message says why.
        /// </summary>
        public bool Update(FieldValueCollection values, UpdatableDtsRecord.UpdateParams updateParams, out UpdatableDtsRecord.UpdateResults results)
        {
            results = new UpdatableDtsRecord.UpdateResults { Message = values.Validate() };
            if (results.Message != "")
                return false;
            if (Row == null)
            {
                results.Message = "Record " + ID + " is not in " + Project.Name;
                return false;
            }
            FieldValueCollection toSave = new FieldValueCollection(Project);
            foreach (FieldValue value in values.List)
            {
                object stored = GetFieldValue(value.FieldID);
                if (updateParams != null && updateParams.CheckFieldsChangedBeforeSaving && values.IsSameAsStored(value, stored))
                    continue;
                if (updateParams != null && updateParams.OnlySaveFieldsIfEmptyInTheDB && MqCenUtils.IfNull(stored) != "")
                    continue;
                toSave.List.Add(value);
            }
            results.FieldsChanged = toSave.List.Count;
            return toSave.List.Count == 0 || Update(toSave);
        }
    }
}
