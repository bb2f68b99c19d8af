/*
 * Converts rows of imported user data in place so that mapped values match the census user fields.
 * For each mapped field, ConvertMappedDataRow locates the source column and
 * ConvertMappedDataRowColumn rewrites that cell. Department and job title values become role IDs,
 * creating the role when it is absent and the field allows it. Then any combo or multi-value
 * choice field has its value replaced by the choice name matched by alias. Each conversion checks
 * the inherited match cache first and records its outcome, so a repeated source value is resolved
 * once per converter; ImportRule must be set before rows are converted.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using CyneZo;

namespace RecordImporter
{
    internal class UserDataConverter : DataConverter, IImportRecordConverter
    {
        private MqCensusSessionCore _session;

        public List<MappedField> RequiredMappedFields { get; set; }
        public bool ConvertPropertiesInLowerLevels => false;
        public ImportRule ImportRule { get; set; }

        public UserDataConverter(MqCensusSessionCore session)
        {
            _session = session;
        }

        public void ConvertMappedDataRowColumn(DataColumn col, MappedDataRow record, MappedField mappedField)
        {
            try
            {
                // A column missing from the source table arrives as null and leaves the cell
                // untouched.
                if (col != null && record != null && mappedField != null && record.VNDataRow.DataRow != null)
                {
                    MqEventLog.LogInformation("Before convert,[" + mappedField.ExternalFieldName + "] value:" + MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]), MqEventLog.EventLogLevel.Debug);
                    // The department and job steps run before the choice step, so the choice step
                    // sees the role ID they wrote rather than the source text.
                    if (mappedField.FieldID == UserAccount.DtsFields.Department.ID)
                    {
                        ConvertRecordField_Department(col, record, mappedField, ImportRule);
                    }
                    if (mappedField.FieldID == UserAccount.DtsFields.JobTitle.ID)
                    {
                        ConvertRecordField_Job(col, record, mappedField, ImportRule);
                    }
                    ConvertMappedField_ChoiceValue(col, record, mappedField);
                    MqEventLog.LogInformation("After convert,[" + mappedField.ExternalFieldName + "] value:" + MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]), MqEventLog.EventLogLevel.Debug);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private void ConvertRecordField_Department(DataColumn col, MappedDataRow record, MappedField mappedField, ImportRule rule)
        {
            try
            {
                // Runs only when the mapped field allows creating missing values; otherwise the
                // cell is left for the choice step.
                if (col != null && record != null && mappedField.CreateChoiceValIfMissing)
                {
                    string choiceValue = MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]);
                    if (choiceValue != "")
                    {
                        string originalValue = choiceValue;
                        // A cached match replaces choiceValue through the ref argument and skips
                        // role handling.
                        if (!LookupMatch(mappedField.ExternalFieldName, originalValue, ref choiceValue))
                        {
                            // if match is not found, special processing here
                            RolesMgr rolesMgr = new RolesMgr(_session);
                            // Only a new department gets its ID written, e.g. a name not yet
                            // present becomes the ID returned by Add; an existing department name
                            // is kept as text.
                            if (!rolesMgr.Exists(Role.Type.Departments, choiceValue))
                            {
                                int idReference = rolesMgr.Add(Role.Type.Departments, choiceValue);
                                choiceValue = idReference.ToString();
                            }
                            // Caches the result under the source text so later rows with the same
                            // department skip the role lookup.
                            AddMatch(mappedField.ExternalFieldName, originalValue, choiceValue);
                        }
                    }
                    record.VNDataRow.DataRow[mappedField.ExternalFieldName] = choiceValue;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Same steps as the department conversion, but against user title roles.
        /// </summary>
        private void ConvertRecordField_Job(DataColumn col, MappedDataRow record, MappedField mappedField, ImportRule rule)
        {
            try
            {
                if (col != null && record != null && mappedField.CreateChoiceValIfMissing)
                {
                    string choiceValue = MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]);
                    if (choiceValue != "")
                    {
                        string originalValue = choiceValue;
                        if (!LookupMatch(mappedField.ExternalFieldName, originalValue, ref choiceValue))
                        {
                            // if match is not found, special processing here
                            RolesMgr rolesMgr = new RolesMgr(_session);
                            if (!rolesMgr.Exists(Role.Type.UserTitles, choiceValue))
                            {
                                int idReference = rolesMgr.Add(Role.Type.UserTitles, choiceValue);
                                choiceValue = idReference.ToString();
                            }
                            AddMatch(mappedField.ExternalFieldName, originalValue, choiceValue);
                        }
                    }
                    record.VNDataRow.DataRow[mappedField.ExternalFieldName] = choiceValue;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Returns false for every property, so no source value is converted through this path.
        /// </summary>
        public bool ConvertSourceValueToDataRowColumn<T>(DataRow convertedRow, PropertyInfo property, T sourceObject)
        {
            return false;
        }

        public bool ValidateAddDataRow<T>(T sourceObject)
        {
            return true;
        }

        /// <summary>
        /// Only combo and multi-value choice fields of the users project are touched; other field
        /// types, and fields that project does not know, keep their cell unchanged.
        /// </summary>
        private void ConvertMappedField_ChoiceValue(DataColumn col, MappedDataRow record, MappedField mappedField)
        {
            if (col != null && record != null)
            {
                VNProject prj = _session.Projects.GetUsersProject();
                if (prj != null)
                {
                    Field fld = prj.Fields.GetField(mappedField.FieldID);
                    if (fld != null)
                    {
                        if (fld.DataType == DataType.Combo || fld.DataType == DataType.MultivalueChoice)
                        {
                            string choiceValue = MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]);
                            if (choiceValue != "")
                            {
                                string originalValue = choiceValue;
                                if (!LookupMatch(mappedField.ExternalFieldName, originalValue, ref choiceValue))
                                {
                                    string foundValues = fld.ChoiceValues.FirstNameFromAlias(choiceValue, out int id);
                                    // The found name replaces the value only when the alias lookup
                                    // returns an ID that is neither 0 nor ID_NotFound; otherwise
                                    // the source text is kept and cached as its own match.
                                    if (id != 0)
                                    {
                                        if (id != ChoiceTable.ID_NotFound)
                                            choiceValue = foundValues;
                                    }
                                    AddMatch(mappedField.ExternalFieldName, originalValue, choiceValue);
                                }
                            }
                            record.VNDataRow.DataRow[mappedField.ExternalFieldName] = choiceValue;
                        }
                    }
                }
            }
        }

        public void ConvertMappedDataRow(DataRow row, DataColumnCollection columns)
        {
            try
            {
                // Wraps the row once so every mapped field converts the same underlying DataRow in
                // place.
                MappedDataRow record = new MappedDataRow(ImportRule.MappedFields, row);
                foreach (MappedField mappedField in ImportRule.MappedFields)
                {
                    DataColumn col = VNDataRow.GetDataColumn(mappedField.ExternalFieldName, columns);
                    ConvertMappedDataRowColumn(col, record, mappedField);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
