using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// The records of a project: rows of its main table, keyed by nID.
    /// </summary>
    public partial class DtsRecordCollection
    {
        private readonly VNProject _project;

        public DtsRecordCollection(VNProject project)
        {
            _project = project;
        }

        /// <summary>
        /// The record, or null when there is none with this ID.
        /// </summary>
        public DtsRecord GetRecord(int id)
        {
            DtsRecord record = new DtsRecord(_project, id);
            return record.Row == null ? null : record;
        }

        public DtsRecord GetRecord(int id, bool reload)
        {
            return GetRecord(id);
        }

        /// <summary>
        /// The IDs of the records that meet a condition written as SQL; an empty one gives all.
        /// </summary>
        public int[] GetIDs(string where)
        {
            string sql = "SELECT [nID] FROM [" + _project.MainTable + "]";
            if (!String.IsNullOrWhiteSpace(where))
                sql += " WHERE " + where;
            return _project.DataStore().Execute_GetIDs(sql + " ORDER BY [nID]");
        }

        /// <summary>
        /// The IDs of the records that meet the builder's conditions.
        /// </summary>
        public int[] GetIDs(SQLStatementBuilder conditions)
        {
            conditions.Select("nID", _project.MainTable);
            DataSet ds = _project.DataStore().ExecuteQuery(conditions);
            return ds == null ? new int[0] : ds.Tables[0].Rows.Cast<DataRow>().Select(r => MqCenUtils.IfNullL(r[0])).ToArray();
        }

        /// <summary>
        /// The lowest ID that meets the conditions, or -5555 when none does.
        /// </summary>
        public int GetFirstID(SQLStatementBuilder conditions)
        {
            int[] ids = GetIDs(conditions);
            return ids.Length > 0 ? ids.Min() : ChoiceTable.ID_NotFound;
        }

        /// <summary>
        /// Adds a record with the values and returns its new ID, or -1 when it could not be added.
        /// </summary>
        public int Create(FieldValueCollection values)
        {
            VNDataStore ds = _project.DataStore();
            int id = ds.GetTable(_project.MainTable).GetMax("nID") + 1;
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.Start_Insert(_project.MainTable);
            st.AddInsertField("nID", id);
            foreach (KeyValuePair<string, object> column in values.ToColumns())
                st.AddField(column.Key, column.Value);
            st.FinishInsert();
            return ds.ExecuteNonQuery(st) == 1 ? id : -1;
        }

        public void Update(int[] ids, FieldValueCollection values)
        {
            foreach (int id in ids)
                new DtsRecord(_project, id).Update(values);
        }

        /// <summary>
        /// Deletes the records; the ones that could not be deleted are named in errors.
        /// </summary>
        public bool Delete(IEnumerable<int> ids, ref List<string> errors)
        {
            if (errors == null)
                errors = new List<string>();
            bool ok = true;
            foreach (int id in ids)
            {
                SQLStatementBuilder st = new SQLStatementBuilder();
                st.Start_Delete(_project.MainTable);
                st.AddEqualCondition("nID", id);
                if (_project.DataStore().ExecuteNonQuery(st) != 1)
                {
                    errors.Add("Record " + id + " could not be deleted from " + _project.Name);
                    ok = false;
                }
            }
            return ok;
        }
    }

    /// <summary>
    /// One record of a project, read from its row when first needed.
    /// </summary>
    public partial class DtsRecord
    {
        private DataRow _row;
        private bool _loaded;

        public DtsRecord(VNProject project, int id)
        {
            Project = project;
            ID = id;
        }

        public VNProject Project { get; }
        public int ID { get; }

        internal DataRow Row
        {
            get
            {
                if (!_loaded)
                {
                    SQLStatementBuilder st = new SQLStatementBuilder();
                    st.SelectAll(Project.MainTable);
                    st.AddEqualCondition("nID", ID);
                    _row = Project.DataStore().GetRow(st)?.DataRow;
                    _loaded = true;
                }
                return _row;
            }
        }

        public object GetFieldValue(DeclaredDtsField field)
        {
            return GetFieldValue(field.ID);
        }

        /// <summary>
        /// The stored value, or null when the record or the field is not there.
        /// </summary>
        public object GetFieldValue(int fieldID)
        {
            Field field = Project.Fields.GetField(fieldID);
            if (field == null || Row == null || !Row.Table.Columns.Contains(field.Name) || Row[field.Name] == DBNull.Value)
                return null;
            return Row[field.Name];
        }

        public string GetFieldValueS(DeclaredDtsField field)
        {
            return GetFieldValueS(field.ID);
        }

        /// <summary>
        /// The value as text; a single-choice field gives the choice's name.
        /// </summary>
        public string GetFieldValueS(int fieldID)
        {
            string value = MqCenUtils.IfNull(GetFieldValue(fieldID));
            Field def = Project.Fields.GetField(fieldID);
            return def != null && value != "" ? def.ConvertToChoiceNameIfNeeded(value) : value;
        }

        public int GetFieldValueL(DeclaredDtsField field)
        {
            return MqCenUtils.IfNullL(GetFieldValue(field));
        }

        public DateTime GetFieldValueD(DeclaredDtsField field)
        {
            return MqCenUtils.IfNullDate(GetFieldValue(field));
        }

        public decimal GetFieldValueC(DeclaredDtsField field)
        {
            return MqCenUtils.IfNullCurrency(GetFieldValue(field));
        }

        public FieldValueCollection GetFieldValues(params DeclaredDtsField[] fields)
        {
            return GetFieldValues(fields.Select(f => f.ID).ToArray());
        }

        public FieldValueCollection GetFieldValues(int[] fieldIDs)
        {
            FieldValueCollection values = new FieldValueCollection(Project);
            foreach (int id in fieldIDs)
                values.Add(id, GetChoiceFieldValueAsID ? GetFieldValue(id) : ChoiceNameOf(id));
            return values;
        }

        public FieldValueCollection FieldValuesToSave()
        {
            return new FieldValueCollection(Project);
        }

        /// <summary>
        /// Writes the values to this record; false when nothing was written.
        /// </summary>
        public bool Update(FieldValueCollection values)
        {
            List<KeyValuePair<string, object>> columns = values.ToColumns();
            if (columns.Count == 0)
                return false;
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.Start_Update(Project.MainTable);
            foreach (KeyValuePair<string, object> column in columns)
                st.AddField(column.Key, column.Value);
            st.AddEqualCondition("nID", ID);
            _loaded = false;
            bool ok = Project.DataStore().ExecuteNonQuery(st) >= 0;
            // Only configuration items keep the time their fields were written (DtsRecHistory).
            if (ok && Project.ID == (int)VNProject.ProjTemplate.ConfigurationItem)
                WriteHistory(values.List.Select(v => v.FieldID));
            return ok;
        }

        public bool UpdateField(DeclaredDtsField field, object value)
        {
            return UpdateField(field.ID, value);
        }

        public bool UpdateField(int fieldID, object value)
        {
            FieldValueCollection values = new FieldValueCollection(Project);
            values.Add(fieldID, value);
            return Update(values);
        }
    }
}
