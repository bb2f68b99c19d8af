using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using MqUtilsNET;

namespace CyneZo
{
    public enum DataType
    {
        Text = 1,
        Number = 2,
        Integer = 3,
        Long = 4,
        DateTime = 5,
        SingleChoice = 6,
        Combo = SingleChoice,
        MultiChoice = 7,
        MultivalueChoice = MultiChoice
    }

    public class DBFieldDefinition
    {
        public string FieldName { get; set; }
        public DataType DataType { get; set; }
        public int DataSize { get; set; }

        /// <summary>
        /// The column's SQL Server type: text is varchar of DataSize (255 when not set), dates are
        /// datetime, numbers and single choices int, multiple choices their IDs as text.
        /// </summary>
        public string SQLType
        {
            get
            {
                switch (DataType)
                {
                    case DataType.Text:
                        return "varchar(" + (DataSize > 0 ? DataSize : 255) + ")";
                    case DataType.DateTime:
                        return "datetime";
                    case DataType.MultiChoice:
                        return "varchar(255)";
                    default:
                        return "int";
                }
            }
        }
    }

    /// <summary>
    /// One table of a data store: whether it and its columns exist, adding columns, and simple
    /// lookups in it.
    /// </summary>
    public class DBTable
    {
        private readonly VNDataStore _ds;
        private readonly string _name;

        public DBTable(VNDataStore ds, string tableName)
        {
            _ds = ds;
            _name = tableName;
        }

        private string Bracketed
        {
            get { return MqCenUtils.BracketString(_name); }
        }

        /// <summary>
        /// The table's columns, or null when the table is not there.
        /// </summary>
        private DataColumnCollection GetColumns()
        {
            try
            {
                return _ds.MQDataStore.ExecuteQuery("SELECT * FROM " + Bracketed + " WHERE 1 = 0").Tables[0].Columns;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public bool Exists()
        {
            return GetColumns() != null;
        }

        public bool FieldExists(string field)
        {
            DataColumnCollection columns = GetColumns();
            return columns != null && columns.Contains(field);
        }

        public void AddField(string name, DataType type)
        {
            AddField(name, type, 0);
        }

        /// <summary>
        /// Adds the column unless it is already there.
        /// </summary>
        public void AddField(string name, DataType type, int size)
        {
            if (!FieldExists(name))
            {
                DBFieldDefinition def = new DBFieldDefinition { FieldName = name, DataType = type, DataSize = size };
                _ds.ExecuteNonQuery("ALTER TABLE " + Bracketed + " ADD " + MqCenUtils.BracketString(name) + " " + def.SQLType + " NULL");
            }
        }

        /// <summary>
        /// Creates the table with the given columns; a key field, when given, is its primary key.
        /// </summary>
        public void CreateInDB(string keyField, DBFieldDefinition[] fields)
        {
            List<string> columns = fields.Select(f => MqCenUtils.BracketString(f.FieldName) + " " + f.SQLType +
                (f.FieldName == keyField ? " NOT NULL" : " NULL")).ToList();
            if (!String.IsNullOrEmpty(keyField))
                columns.Add("PRIMARY KEY (" + MqCenUtils.BracketString(keyField) + ")");
            _ds.ExecuteNonQuery("CREATE TABLE " + Bracketed + " (" + String.Join(", ", columns) + ")");
        }

        /// <summary>
        /// The highest value of the field; 0 for an empty table.
        /// </summary>
        public int GetMax(string field)
        {
            return MqCenUtils.IfNullL(_ds.ExecuteScalar("SELECT MAX(" + MqCenUtils.BracketString(field) + ") FROM " + Bracketed));
        }

        public int GetRecordCount()
        {
            return MqCenUtils.IfNullL(_ds.ExecuteScalar("SELECT COUNT(*) FROM " + Bracketed));
        }

        public bool RecordExists(string field, string value)
        {
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.Select("COUNT(*)", _name);
            st.AddEqualCondition(field, value);
            return MqCenUtils.IfNullL(_ds.ExecuteScalar(st)) > 0;
        }

        public bool RecordExists(int value, string field)
        {
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.Select("COUNT(*)", _name);
            st.AddEqualCondition(field, value);
            return MqCenUtils.IfNullL(_ds.ExecuteScalar(st)) > 0;
        }

        /// <summary>
        /// Looks for the value in every column whose name starts with the prefix, in column order,
        /// and returns returnField of the first row found; ChoiceTable.ID_NotFound when none has it.
        /// </summary>
        public int FirstMatchInFields(string value, string fieldNamePrefix, string returnField)
        {
            DataColumnCollection columns = GetColumns();
            if (columns != null)
            {
                foreach (DataColumn column in columns)
                {
                    if (column.ColumnName.StartsWith(fieldNamePrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        SQLStatementBuilder st = new SQLStatementBuilder();
                        st.Select(returnField, _name, 1);
                        st.AddEqualCondition(column.ColumnName, value);
                        object found = _ds.ExecuteScalar(st);
                        if (!MqCenUtils.IsNullOrEmpty(found))
                            return MqCenUtils.IfNullL(found);
                    }
                }
            }
            return ChoiceTable.ID_NotFound;
        }
    }
}
