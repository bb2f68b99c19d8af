using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    public partial class DtsRecordCollection
    {
        /// <summary>
        /// How many records meet the builder's conditions.
        /// </summary>
        public int GetCount(SQLStatementBuilder conditions)
        {
            return GetIDs(conditions).Length;
        }

        /// <summary>
        /// The first record whose field has the key, or null.
        /// </summary>
        public DtsRecord GetRecordWithAnyKey(string key, int fieldID)
        {
            return GetRecordWithAnyKey_FieldsInMainTableOnly(key, new SQLStatementBuilder(), fieldID);
        }

        /// <summary>
        /// The first record whose field has the key and that meets the other conditions; null for
        /// an empty key or none found.
        /// </summary>
        public DtsRecord GetRecordWithAnyKey_FieldsInMainTableOnly(string key, SQLStatementBuilder additionalWhere, int fieldID)
        {
            Field field = _project.Fields.GetField(fieldID);
            if (String.IsNullOrEmpty(key) || field == null)
                return null;
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.AddEqualCondition(field.Name, key);
            if (additionalWhere != null && !String.IsNullOrEmpty(additionalWhere.WhereCondition))
                st.AndToAllWhere(additionalWhere.WhereCondition);
            int id = GetFirstID(st);
            return id == ChoiceTable.ID_NotFound ? null : GetRecord(id);
        }
    }

    public partial class DtsRecord
    {
        public DtsRecHistory History
        {
            get { return new DtsRecHistory(this); }
        }

        /// <summary>
        /// The choices of a multi-choice field (names separated by ';').
        /// </summary>
        public MultiChoiceValues GetFieldValueMC(DeclaredDtsField field)
        {
            return new MultiChoiceValues(MqCenUtils.IfNull(GetFieldValue(field)));
        }

        public bool Update(FieldValueCollection values, bool notify)
        {
            return Update(values);
        }

        /// <summary>
        /// Notes the time each field is written, in tblDtsHistory of the project's database.
        /// </summary>
        internal void WriteHistory(IEnumerable<int> fieldIDs)
        {
            foreach (int fieldID in fieldIDs)
            {
                SQLStatementBuilder st = new SQLStatementBuilder();
                st.Start_Insert(DtsRecHistory.TBL_HISTORY);
                st.AddInsertField("nRecordID", ID);
                st.AddInsertField("nFieldID", fieldID);
                st.AddInsertField("dChanged", DateTime.Now);
                st.FinishInsert();
                Project.DataStore().ExecuteNonQuery(st);
            }
        }
    }

    /// <summary>
    /// When a record's fields were written.
    /// </summary>
    public class DtsRecHistory
    {
        internal const string TBL_HISTORY = "tblDtsHistory";
        private readonly DtsRecord _record;

        internal DtsRecHistory(DtsRecord record)
        {
            _record = record;
        }

        /// <summary>
        /// The last time the field was written, or null when it never was.
        /// </summary>
        public DtsRecHistoryChange LastChange(DeclaredDtsField field)
        {
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.Select("MAX([dChanged])", TBL_HISTORY);
            st.AddEqualCondition("nRecordID", _record.ID);
            st.AddEqualCondition("nFieldID", field.ID);
            object last = _record.Project.DataStore().ExecuteScalar(st);
            return last == null || last == DBNull.Value ? null : new DtsRecHistoryChange { TimeStamp = Convert.ToDateTime(last) };
        }
    }

    public class DtsRecHistoryChange
    {
        public DateTime TimeStamp { get; set; }
    }

    /// <summary>
    /// The values of a multi-choice field: choice names.
    /// </summary>
    public class MultiChoiceValues
    {
        public MultiChoiceValues(string values)
        {
            Values = (values ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(v => v.Trim()).ToList();
        }

        public List<string> Values { get; }

        /// <summary>
        /// The choice IDs of the values in the field's list.
        /// </summary>
        public List<int> ValueIDs(Field field)
        {
            return field.ConvertToChoiceIDs(Values);
        }
    }

    /// <summary>
    /// A log field: text that grows with each run; past its size limit the text is moved to a file.
    /// </summary>
    public class DtsField_Log
    {
        public const int MAX_LOG_LENGTH = 60000;
        private readonly Field _field;

        public DtsField_Log(Field field)
        {
            _field = field;
        }

        /// <summary>
        /// When the record's log is longer than MAX_LOG_LENGTH, writes it to a file in the logs folder
        /// and empties the field.
        /// </summary>
        public void MoveToFileIfNeeded(DtsRecord record)
        {
            string log = MqCenUtils.IfNull(record.GetFieldValue(_field.ID));
            if (log.Length <= MAX_LOG_LENGTH)
                return;
            string folder = Path.Combine(VIZORInstallationPaths.DataFolder(), "Logs");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, record.Project.ID + "_" + record.ID + "_" + _field.Name + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".log"), log);
            record.UpdateField(_field.ID, "");
        }
    }

    public partial class FieldValueCollection : IEnumerable<FieldValue>
    {
        public void Add(string fieldName, object value)
        {
            Field field = _project.Fields.GetField(fieldName, true);
            if (field != null)
                Add(field.ID, value);
            else
                MqEventLog.LogWarning("FieldValueCollection, no field " + fieldName + " in project " + _project.Name);
        }

        /// <summary>
        /// Adds the value of each enabled mapped column the row has, to the field it is mapped to.
        /// </summary>
        public void Load(VNDataRow row, List<MappedField> mappedFields)
        {
            foreach (MappedField mapped in mappedFields)
            {
                if (!mapped.Disabled && mapped.FieldID > 0 && VNDataRow.ColumnExists(row.DataRow, mapped.ExternalFieldName))
                    Add(mapped.FieldID, row.Get(mapped.ExternalFieldName));
            }
        }

        /// <summary>
        /// Keeps only the values of these fields.
        /// </summary>
        public void RemoveAllExcept(List<int> fieldIDs)
        {
            List.RemoveAll(v => !fieldIDs.Contains(v.FieldID));
        }

        public IEnumerator<FieldValue> GetEnumerator()
        {
            return List.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
