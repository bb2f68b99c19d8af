/*
 * Adds in-memory field mappings to an import rule for spreadsheet columns that the rule does not
 * yet map, linking each to the target project's field of the same name. A column with no such
 * project field stays unmapped, with only a warning logged.
 */
using MqUtilsNET;
using System;
using System.Data;
using CyneZo;

namespace RecordImporter
{
    class ExcelDataConverter
    {
        public void LoadAdditionalMappings(DataTable records, MqCenCore.VNProject tgtProject, MqCenCore.ImportRule rule)
        {
            try
            {
                if (records != null)
                {
                    foreach (DataColumn col in records.Columns)
                    {
                        // Column and mapping names are compared after lowercasing, so "Serial" and
                        // "SERIAL" count as the same mapping and no duplicate is added.
                        if (!rule.MappedFields.Exists((x => x.ExternalFieldName.ToLower() == col.ColumnName.ToLower())))
                        {
                            MqEventLog.LogWarning("There is no mapping for " + col.ColumnName + " in the " + rule.Name + " import rule field mappings.", MqEventLog.EventLogLevel.Information);
                            if (tgtProject != null)
                            {
                                //check to see if we have a field names for this
                                Field aDbField = tgtProject.Fields.GetField(col.ColumnName, true);
                                // The mapping is created only when the project has a field found
                                // by this column name. Otherwise the warning above is the only
                                // trace.
                                if (aDbField != null)
                                {
                                    MqCenCore.MappedField aMPField = new MqCenCore.MappedField(tgtProject.Session, rule.ID);
                                    aMPField.ExternalFieldName = col.ColumnName;
                                    aMPField.FieldID = aDbField.ID;
                                    MqEventLog.LogInformation("Adding mapping in memory for " + col.ColumnName + " to " + aDbField.ID);
                                    // The mapping is added to the rule's list in memory, so later
                                    // columns are checked against it too, and the rest of this
                                    // import uses it.
                                    rule.MappedFields.Add(aMPField);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }
    }
}
