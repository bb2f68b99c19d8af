/*
 * Prepares OneRoster user rows for the generic user conversion step. For each row of the DataTable
 * it may first rewrite the columns mapped to the Location and Homeroom_Teacher fields. It then
 * passes the row, with the table's columns, to a single UserDataConverter configured with the
 * import rule. The rewrites happen only when a school location is supplied; otherwise rows reach
 * the user converter as they arrived.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Data;
using System.Linq;
using CyneZo;

namespace RecordImporter
{
    class OneRosterDataConverter
    {
        /// <summary>
        /// Rewrites location and homeroom teacher in each row before handing it to the user
        /// converter; errors are logged, stop the remaining rows and are passed on to the caller.
        /// </summary>
        public void ConvertAll(DataTable records, MqCensusSessionCore session, ImportRule rule, VNLocation schoolLocation)
        {
            try
            {
                // One converter is built per call and given the rule before any row is processed,
                // so every row is converted under the same mapping.
                UserDataConverter converter = new UserDataConverter(session);
                converter.ImportRule = rule;

                // A null table is accepted and converts nothing.
                if (records != null)
                {
                    foreach (DataRow row in records.Rows)
                    {
                        // build the concatenated location string using the VNLocation found from school
                        if (schoolLocation != null)
                        {
                            // The mapping is found by matching FieldID against the Location field,
                            // and its ExternalFieldName names the DataTable column to overwrite. A
                            // rule without such a mapping leaves the location column alone.
                            MappedField mappedLocField = rule.MappedFields.Where(f =>
                                                f.FieldID == UserAccount.DtsFields.Location.ID).FirstOrDefault();
                            if (mappedLocField != null)
                            {
                                MqEventLog.LogInformation("Before convert, loc value = " + MqCenUtils.IfNull(row[mappedLocField.ExternalFieldName]), MqEventLog.EventLogLevel.Informational1);

                                // change the mapped location field in row from whatever it was to school name for import resolution
                                string convertedLoc = schoolLocation.ResolveFullName((int)VNLocation.LevelEnum.City);
                                row[mappedLocField.ExternalFieldName] = convertedLoc;

                                MqEventLog.LogInformation("After convert, loc value = " + MqCenUtils.IfNull(row[mappedLocField.ExternalFieldName]), MqEventLog.EventLogLevel.Informational1);
                            }

                            MappedField mappedTeacherField = rule.MappedFields.Where(f =>
                                                f.FieldID == UserAccount.DtsFields.Homeroom_Teacher.ID).FirstOrDefault();
                            if (mappedTeacherField != null)
                            {
                                string teacherValue = MqCenUtils.IfNull(row[mappedTeacherField.ExternalFieldName]);
                                // Only non-empty teacher values are rewritten, and the replacement
                                // is an empty string. So whenever a school location is given, a
                                // mapped teacher column reaches the user converter blank.
                                if (teacherValue != "")
                                {
                                    string convertedTeacher = "";

                                    MqEventLog.LogInformation("Before convert, teacher value = " + teacherValue, MqEventLog.EventLogLevel.Informational1);

                                    row[mappedTeacherField.ExternalFieldName] = convertedTeacher;

                                    MqEventLog.LogInformation(" After convert, teacher value = " + MqCenUtils.IfNull(row[mappedTeacherField.ExternalFieldName]), MqEventLog.EventLogLevel.Informational1);
                                }
                            }
                        }
                        
                        MappedField mappedCategoryField = rule.MappedFields.Where(f =>
                                            f.FieldID == UserAccount.DtsFields.Category.ID).FirstOrDefault();

                        // Runs for every row, whether or not the location and teacher rewrites
                        // applied.
                        converter.ConvertMappedDataRow(row, records.Columns);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                throw;
            }
        }
    }
}
