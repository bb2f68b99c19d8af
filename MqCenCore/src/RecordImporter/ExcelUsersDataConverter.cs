/*
 * Prepares each row of an imported table in place before field mapping: location text is replaced
 * by a location ID, and an organization name by its ID, creating the organization when the mapping
 * allows it. The row then goes to UserDataConverter.ConvertMappedDataRow. ConvertAll stores the
 * session in _session, which both field helpers read, and decides once per table whether
 * Organization is mapped and present as a column. Each step catches and logs its own exceptions,
 * so a failing field or row stays unchanged and the loop carries on.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Data;
using System.Linq;
using CyneZo;

namespace RecordImporter
{
    internal class ExcelUsersDataConverter : ExcelDataConverter
    {
        /// <summary>
        /// Set by ConvertAll before any row is converted; the location and organization helpers
        /// read the session's locations, projects and organizations through it.
        /// </summary>
        private MqCensusSessionCore _session;

        public void ConvertAll(DataTable records, MqCensusSessionCore session, ImportRule rule)
        {
            try
            {
                _session = session;
                bool orgFieldExistsInSrc = false;
                // One converter serves every row and is also the object the location step queries
                // and adds matches to, so a location matched for one row is kept on the object
                // later rows query.
                UserDataConverter userDataConverter = new UserDataConverter(session);
                userDataConverter.ImportRule = rule;

                if (records != null)
                {
                    // Null when the rule has no mapping to the Organization field; the
                    // organization step is then skipped for every row.
                    MappedField mappedOrgField = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.Organization.ID).FirstOrDefault();

                    if (mappedOrgField != null)
                    {
                        // Checked once per table because reading a missing column through the
                        // DataRow name indexer throws.
                        orgFieldExistsInSrc = records.Columns.Contains(mappedOrgField.ExternalFieldName);
                    }

                    rule.Logger.LogInformation("Starting to prepare and convert the information of " + records.Rows.Count + 
                        " rows so BRAVOVIO can import them.", MqEventLog.EventLogLevel.Basic);

                    int rowCount = 0;
                    foreach (DataRow rw in records.Rows)
                    {
                        // ConvertOneRow catches its own exceptions, so a bad row is logged and the
                        // loop moves on to the next one.
                        ConvertOneRow(rw, rule, userDataConverter, mappedOrgField, orgFieldExistsInSrc);
                        rowCount++;
                        rule.Logger.LogInformation("Converted the information of row " + rowCount, MqEventLog.EventLogLevel.Detailed);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Converts the information of one row so that it can be easily imported by BRAVOVIO
        /// </summary>
        /// <param name="row"></param>
        /// <param name="userDataConverter"></param>
        /// <param name="session"></param>
        /// <param name="mappedOrgField"></param>
        /// <param name="orgFieldExistsInSrc"></param>
        private void ConvertOneRow(DataRow row, ImportRule rule, UserDataConverter userDataConverter, 
            MappedField mappedOrgField, bool orgFieldExistsInSrc)
        {
            try
            {
                if (row != null)
                {
                    // Location and organization run before ConvertMappedDataRow so that it reads
                    // the rewritten ID values instead of the source names.
                    ConvertRecordField_Location(row, rule, userDataConverter);
                    if (mappedOrgField != null)
                    {
                        // Both checks are needed because ConvertRecordField_Organization reads the
                        // mapped column by name, which would throw for a column the table lacks.
                        if (orgFieldExistsInSrc == true)
                        {
                            ConvertRecordField_Organization(row,mappedOrgField,rule);
                        }
                    }
                    userDataConverter.ConvertMappedDataRow(row, row.Table.Columns);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Converts Location if it is available from source and (will be) mapped to Location in BRAVOVIO
        /// </summary>
        /// <param name="row"></param>
        private void ConvertRecordField_Location(DataRow row, ImportRule rule, 
            DataConverter dataConverter)
        {
            try
            {
                // Looked up again for each row; when Location is not mapped, the row is left
                // untouched.
                MappedField mappedField = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.Location.ID).FirstOrDefault();
                if (mappedField != null)
                {
                    // A mapped column name that is not in the table makes this indexer throw; the
                    // catch below logs it, and ConvertOneRow still runs the organization and
                    // mapping steps.
                    string locationValue = MqCenUtils.IfNull(row[mappedField.ExternalFieldName]);
                    // An empty value stays in the cell as it is, with nothing looked up.
                    if (locationValue != "")
                    {
                        string lvBefore = "Before converting the location value = " + locationValue;

                        // The original text is kept as the key because LookupMatch takes
                        // locationValue by ref and may overwrite it.
                        string locationKey = locationValue;
                        if (dataConverter.LookupMatch(mappedField.ExternalFieldName, locationKey, ref locationValue) == false)
                        {
                            //**Version 2.5.9165 - if the location set cannot find a match, check for the location by alias in Location
                            VNLocationCollection locationCollection = _session.Locations;
                            // With no recorded match, the session's locations are searched by key
                            // first, and only when that fails by FindMatchOrCreateInLevel on the
                            // users project's Location field.
                            VNLocation loc = locationCollection.FirstWithAnyKey(locationValue);
                            if (loc == null)
                            {
                                Field locationField = _session.Projects.GetUsersProject().Fields.GetField(UserAccount.DtsFields.Location);
                                MqEventLog.LogInformation("Looking by alias for " + locationValue,MqEventLog.EventLogLevel.Detailed,
                                    "ConvertRecordField_Location");
                                loc = locationCollection.FindMatchOrCreateInLevel(locationValue, null, locationField, false);
                            }

                            if (loc != null)
                            {
                                // Example: text "North Site" resolving to a location with ID 42
                                // sets the cell to "42" and records the pair "North Site" and "42"
                                // on the converter.
                                locationValue = loc.ID.ToString();
                                dataConverter.AddMatch(mappedField.ExternalFieldName, locationKey, locationValue);
                            }
                            else
                            {
                                rule.Logger.LogInformation("Could not find a match for the location '" + locationValue + "' rows so BRAVOVIO can import them.", MqEventLog.EventLogLevel.Basic);
                            }
                        }
                        // Written in every case, whether a match came from LookupMatch, a location
                        // was found, or neither happened.
                        row[mappedField.ExternalFieldName] = locationValue;

            
                        
                        MqEventLog.LogInformation(lvBefore + ".\nAfter convertion:" + locationValue,
                            MqEventLog.EventLogLevel.Detailed, "ConvertRecordField_Location");
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Converts the name of the organization to its BRAVOVIO ID in the data row
        /// </summary>
        /// <param name="record"></param>
        /// <param name="mappedField"></param>
        /// <param name="session"></param>
        private void ConvertRecordField_Organization(DataRow record, MappedField mappedField, 
            ImportRule rule)
        {
            try
            {
                if(mappedField != null && record != null)
                {
                    // Names are turned into IDs only when the mapping allows creating missing
                    // values; otherwise the name reaches ConvertMappedDataRow unchanged.
                    if(mappedField.CreateChoiceValIfMissing == true)
                    {
                        string organizationName = MqCenUtils.IfNull(record[mappedField.ExternalFieldName]);
                        // An existing organization is replaced by its ID; a new one is created and
                        // replaced by the value returned from Create.
                        if (organizationName != "" && _session.Organizations.Exists(organizationName) == false)
                        {
                            UserAccountBase organization = new UserAccountBase();

                            organization.Name = organizationName;
                            organizationName = _session.Organizations.Create(organization).ToString();
                        }
                        else if (organizationName != "")
                        {
                            organizationName = _session.Organizations.Get(organizationName).ID.ToString();
                        }

                        record[mappedField.ExternalFieldName] = organizationName;
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
