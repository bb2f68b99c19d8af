using System;
using System.Collections.Generic;
using System.Data;

namespace CyneZo
{
    public interface IVNTableDef
    {
        VNDataStore.DataStoreType DataStore { get; }
        string Name { get; }
    }

    /// <summary>
    /// A field's choice list as a table to read: its store, table and filter.
    /// </summary>
    public class DataAccessChoiceTable
    {
        public DataAccessChoiceTable(VNDataStore ds, string choiceTableName)
        {
            DataStore = ds;
            TableName = choiceTableName;
        }

        public VNDataStore DataStore { get; }
        public string TableName { get; }
        public string WhereConditions { get; set; }
    }

    /// <summary>
    /// A field's definition, as a row of tblDtsFields holds it: nID, tGID, tName (the column),
    /// tCaption, nDataType, the table the column is in (tTable, nTableDSType) and its choice list
    /// (tChoiceTable, nChoiceTableDSType, tChoiceIDField, tChoiceNameField, tChoiceWhere).
    /// </summary>
    public class DtsFieldDef
    {
        public enum JSONPropertyMapping
        {
            FieldName
        }

        public int ID { get; set; }
        public string GID { get; set; } = "";
        public string Name { get; set; } = "";
        public string Caption { get; set; } = "";
        public DataType DataType { get; set; }
        public string Table { get; set; } = "";
        public VNDataStore.DataStoreType TableDSType { get; set; }
        public string ChoiceTable { get; set; } = "";
        public VNDataStore.DataStoreType ChoiceTable_DSType { get; set; }
        public string ChoiceTable_IDField { get; set; } = "";
        public string ChoiceTable_NameField { get; set; } = "";
        public string ChoiceTable_Where { get; set; } = "";

        public void Load(VNDataRow row)
        {
            ID = row.GetL("nID");
            GID = row.Get("tGID");
            Name = row.Get("tName");
            Caption = row.Get("tCaption");
            DataType = (DataType)row.GetL("nDataType");
            Table = row.Get("tTable");
            TableDSType = (VNDataStore.DataStoreType)row.GetL("nTableDSType");
            ChoiceTable = row.Get("tChoiceTable");
            ChoiceTable_DSType = (VNDataStore.DataStoreType)row.GetL("nChoiceTableDSType");
            ChoiceTable_IDField = row.Get("tChoiceIDField");
            ChoiceTable_NameField = row.Get("tChoiceNameField");
            ChoiceTable_Where = row.Get("tChoiceWhere");
        }
    }

    /// <summary>
    /// The fields of a project, read from tblDtsFields (nProjectID) of the definitions store.
    /// </summary>
    public partial class FieldCollection
    {
        private readonly List<Field> _fields = new List<Field>();

        public FieldCollection(VNDataStore defStore, VNDataStoreCollection dsColl, int projectID)
        {
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.SelectAll(CyneZo.Field.TBL_DTS_FIELDS);
            st.AddEqualCondition("nProjectID", projectID);
            DataSet ds = defStore.ExecuteQuery(st);
            if (ds != null)
            {
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    Field field = new Field(dsColl);
                    field.Load(new VNDataRow(row));
                    _fields.Add(field);
                }
            }
        }

        public Field GetField(int id)
        {
            return _fields.Find(f => f.ID == id);
        }

        public Field GetField(MqCenCore.DeclaredDtsField field)
        {
            return GetField(field.ID);
        }

        /// <summary>
        /// The field with this GID; with searchByName, also the field of this name (any case).
        /// </summary>
        public Field GetField(string gidOrName, bool searchByName)
        {
            Field field = _fields.Find(f => f.GID == gidOrName);
            if (field == null && searchByName)
                field = _fields.Find(f => String.Equals(f.Name, gidOrName, StringComparison.OrdinalIgnoreCase));
            return field;
        }

        public bool Exists(int id)
        {
            return GetField(id) != null;
        }
    }
}
