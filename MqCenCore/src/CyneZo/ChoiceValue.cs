using System;

namespace CyneZo
{
    /// <summary>
    /// The definition of a choice table, as tblDtsFieldValueTables registers it.
    /// </summary>
    public class ChoiceTableDef
    {
        public int ID { get; set; }
        public string SourceTableName { get; set; } = "";
        public VNDataStore.DataStoreType DSType { get; set; }
        public string Caption { get; set; } = "";
        public bool CustomOrder { get; set; }
        public bool Editable { get; set; }
        public bool FilterContext { get; set; }
        public int FilterProject { get; set; }
        public ChoiceTable.Type ListType { get; set; }

        /// <summary>
        /// Values a new table is filled with: names, IDs with names, or the values of an enum.
        /// </summary>
        public System.Collections.Generic.IEnumerable<string> DefaultChoices { get; set; }
        public System.Collections.Generic.Dictionary<int, string> DefaultChoicesDict { get; set; }
        public System.Type DefaultChoicesEnum { get; set; }
    }

    /// <summary>
    /// One row of a choice table: nID, tName, the custom order nChoiceID and the dependent value
    /// nDependentFieldID.
    /// </summary>
    public class ChoiceValue
    {
        public int ID { get; set; }
        public string Name { get; set; } = "";
        public int CustomID { get; set; }
        public int DependentValue { get; set; }

        public void Load(VNDataRow row)
        {
            ID = row.GetL(ChoiceTable.FLD_ID);
            Name = row.Get(ChoiceTable.FLD_NAME);
            CustomID = row.GetL("nChoiceID");
            DependentValue = row.GetL("nDependentFieldID");
        }

        /// <summary>
        /// Writes the new name, and the custom order and dependent value when they are set, to
        /// this choice's row, and takes them over.
        /// </summary>
        public void Update(ChoiceValue newValues, ChoiceTable table)
        {
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.Start_Update(table.SourceTableName);
            st.AddUpdateSet(ChoiceTable.FLD_NAME, newValues.Name.Trim());
            if (newValues.CustomID != 0 && table.Table.FieldExists("nChoiceID"))
                st.AddUpdateSet("nChoiceID", newValues.CustomID);
            if (newValues.DependentValue != 0 && table.Table.FieldExists("nDependentFieldID"))
                st.AddUpdateSet("nDependentFieldID", newValues.DependentValue);
            st.AddEqualCondition(ChoiceTable.FLD_ID, ID);

            if (table.ChoicesDataStore.ExecuteNonQuery(st) >= 0)
            {
                Name = newValues.Name.Trim();
                if (newValues.CustomID != 0)
                    CustomID = newValues.CustomID;
                if (newValues.DependentValue != 0)
                    DependentValue = newValues.DependentValue;
            }
        }

        /// <summary>
        /// Stamps the row's Last_Imported_Date with now, where the table has that column.
        /// </summary>
        public void SetImportedTS(ChoiceTable table)
        {
            if (table.Table.FieldExists("Last_Imported_Date"))
            {
                SQLStatementBuilder st = new SQLStatementBuilder();
                st.Start_Update(table.SourceTableName);
                st.AddUpdateSet("Last_Imported_Date", DateTime.Now);
                st.AddEqualCondition(ChoiceTable.FLD_ID, ID);
                table.ChoicesDataStore.ExecuteNonQuery(st);
            }
        }
    }

    public static class VNSystemRelationshipObject
    {
        /// <summary>
        /// Whether the table has a row with both values.
        /// </summary>
        public static bool ExistsInDB(string table, string field1, int value1, string field2, string value2, VNDataStore ds)
        {
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.Select("COUNT(*)", table);
            st.AddEqualCondition(field1, value1);
            st.AddEqualCondition(field2, value2);
            return MqUtilsNET.MqCenUtils.IfNullL(ds.ExecuteScalar(st)) > 0;
        }
    }

    public enum ComparisonResults
    {
        NotFound,
        Same,
        Different
    }

    public class TableComparisonResults
    {
        public int ChangedCount { get; set; }
        public System.Collections.Generic.List<string> IDsNotFound { get; set; } = new System.Collections.Generic.List<string>();
    }
}
