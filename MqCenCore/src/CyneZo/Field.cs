/*
 * Wraps a field definition with lookups between choice IDs and choice names, a per-field
 * data-access choice table, and a case-insensitive table membership test. Choice lookups go
 * through a choice table that is built on first use from the data store collection passed to the
 * constructor and then reused. Single-value helpers hold the rules, and the list and array helpers
 * apply them to each element.
 */
using System;
using System.Collections.Generic;

namespace CyneZo
{
    public class Field : DtsFieldDef
    {
        private ChoiceTable _choiceTable;
        private DataAccessChoiceTable _dataAccessChoiceTable;
        public Field(VNDataStoreCollection dsColl) : base()
        {
            _dsColl = dsColl;
        }
        /// <summary>
        /// Builds the choice table on first read and caches it, so later reads reuse the same
        /// instance.
        /// </summary>
        public ChoiceTable ChoiceValues
        {
            get
            {
                if (_choiceTable == null)
                {
                    _choiceTable = new ChoiceTable(this, _dsColl);
                }

                return _choiceTable;
            }
        }
        public DataAccessChoiceTable GetChoiceList(VNDataStoreCollection dataStores)
        {
            // Cleared first, so a failed lookup never leaves the previous table in the field.
            _dataAccessChoiceTable = null;
            try
            {
                // The choice-table store type is converted to an int and used to pick the data
                // store; a bad value throws, is logged, and is rethrown to the caller.
                VNDataStore dataStore = dataStores.Get(Convert.ToInt32(this.ChoiceTable_DSType));
                _dataAccessChoiceTable = new DataAccessChoiceTable(dataStore, this.ChoiceTable);
                _dataAccessChoiceTable.WhereConditions = this.ChoiceTable_Where;
            }
            catch (Exception e)
            {
                MqUtilsNET.MqEventLog.LogError(e);
                throw;
            }
            return _dataAccessChoiceTable;
        }
        private VNDataStoreCollection _dsColl;
        public string ConvertToChoiceNameIfNeeded(string value)
        {
            int choiceValue;
            // Converts only single-choice fields whose value is numeric and is not already a known
            // choice value; for example "3" with no value "3" in the table becomes the name found
            // for ID 3, while text such as "Red" is returned unchanged.
            if (this.DataType == DataType.SingleChoice && int.TryParse(value, out choiceValue) && this.ChoiceValues.ValueExists(value) == false)
            {
                value = this.ChoiceValues.GetName(choiceValue);
            }
            return value;
        }
        public string[] ConvertToChoiceNameIfNeeded(string[] values)
        {
            // Stays null for any field that is not single choice, so callers get null rather than
            // a copy of the input.
            string[] result = null;
            if (this.DataType == DataType.SingleChoice)
            {
                result = new string[values.Length];
                for (int i = 0; i <= values.Length - 1; i++)
                {
                    result[i] = this.ConvertToChoiceNameIfNeeded(values[i]);
                }
            }
            return result;
        }
        /// <summary>
        /// A numeric string is taken as the ID itself, and any other text is looked up as a choice
        /// name. Non-choice fields, and any lookup that throws, give ChoiceTable.ID_NotFound.
        /// </summary>
        public int ConvertToChoiceIDIfNeeded(string value)
        {
            int id = CyneZo.ChoiceTable.ID_NotFound;
            try
            {
                if (this.DataType == DataType.SingleChoice || this.DataType == DataType.MultiChoice)
                {
                    // TryParse writes 0 into id when it fails, but GetID then overwrites that
                    // value.
                    if (int.TryParse(value, out id) == false)
                    {
                        id = this.ChoiceValues.GetID(value);
                    }
                }
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
                id = CyneZo.ChoiceTable.ID_NotFound;
            }
            return id;
        }
        public bool IsInTable(IVNTableDef tableDef)
        {
            bool result = false;
            if (tableDef.DataStore == this.TableDSType)
            {
                // Names are compared after lowercasing, so "tblA" and "TBLA" match, but only when
                // the data store types are equal.
                result = tableDef.Name.ToLower() == this.Table.ToLower();
            }
            return result;
        }
        /// <summary>
        /// Returns null for non-choice fields. Unresolved entries stay in the list as ID_NotFound,
        /// so each position still matches its input.
        /// </summary>
        public List<int> ConvertToChoiceIDs(IEnumerable<string> values)
        {
            List<int> result = null;
            if (this.DataType == DataType.SingleChoice || this.DataType == DataType.MultiChoice)
            {
                result = new List<int>();
                foreach (string val in values)
                {
                    result.Add(this.ConvertToChoiceIDIfNeeded(val));
                }
            }
            return result;
        }
        public const string TBL_DTS_FIELDS = "tblDtsFields";
        public const string FLD_ID = "nID";
        public const string FLD_CAPTION = "tCaption";
        public const string FLD_BOUND_CONTROL = "tBoundControlName";
        public const string FLD_DATA_TYPE = "nDataType";
        public const string FLD_TAB_ID = "nDestinationTabID";
        public enum DataSizeEnum
        {
            Integer = 3,
            Long = 4,
            Double = 7
        }
    }
}
