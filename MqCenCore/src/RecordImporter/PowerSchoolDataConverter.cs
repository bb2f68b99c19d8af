/*
 * Rewrites each row of an imported DataTable in place and then hands every column to
 * UserDataConverter. The import rule's default Category picks a prefix for the PowerSchool
 * external ID: "s" for Student and "t" for Staff. When a school location is given, each row's
 * location becomes that school's full name, and its homeroom teacher last name becomes the
 * matching teacher's account name. A staff-type code is turned into a Teacher or Staff category
 * ID. Each column is then passed with its matching mapped field to ConvertMappedDataRowColumn.
 */
using MqUtilsNET;
using CyneZo;
using System;
using System.Data;
using System.Linq;
using MqCenCore;
using static MqCenCore.UserAccount;
using static MqCenCore.ImportRule;

namespace RecordImporter
{
    class PowerSchoolDataConverter
    {
        /// <summary>
        /// Only Teacher is compared below, and any other non-empty code is converted to the Staff
        /// category.
        /// </summary>
        private enum PSStaffType
        {
            NotAssigned = 0,
            Teacher = 1,
            Staff = 2,
            LunchStaff = 3,
            Substitute = 4
        };

        /// <summary>
        /// Any exception is logged and passed on to the caller, so a table that is only partly
        /// rewritten is not imported.
        /// </summary>
        public void ConvertAll
            (DataTable records, 
            MqCensusSessionCore session, 
            ImportRule rule, 
            VNLocation schoolLocation)
        {
            try
            {
                // Assigned only when the rule has a Category default, and used only to choose the
                // prefix.
                CategoryEnum category;
                string categoryPrefix = "";
                UserDataConverter userDataConverter = new UserDataConverter(session);
                userDataConverter.ImportRule = rule;

                if (rule != null)
                {
                    var categoryDefault = rule.DefaultValues.Find(x => x.FieldID == DtsFields.Category.ID);
                    if (categoryDefault != null)
                    {
                        // int.Parse throws if the default is not an integer, and the catch below
                        // logs and rethrows it.
                        category = (CategoryEnum)int.Parse(categoryDefault.DefaultValue);

                        if (category == CategoryEnum.Student)
                        {
                            // For example, a student external ID of 1234 becomes "s1234".
                            categoryPrefix = "s";
                        }
                        else if (category == CategoryEnum.Staff)
                        {
                            categoryPrefix = "t";
                        }
                    }
                }

                if (records != null)
                {
                    MappedField externalID = null;

                    // The prefix can only be non-empty when the rule is non-null, so rule is safe
                    // to use here. With no rule, or with any other category, external IDs are left
                    // unchanged.
                    if (categoryPrefix != "")
                    {
                        externalID = rule.MappedFields
                            .Where(f => f.FieldID == DtsFields.ExternalID_PowerSchool.ID)
                            .FirstOrDefault();
                    }

                    foreach (DataRow dr in records.Rows)
                    {
                        if (externalID != null)
                        {
                            string externalIDValue = MqCenUtils.IfNull(dr[externalID.ExternalFieldName]);

                            // Blank IDs are skipped so that a row without an ID does not get a
                            // bare prefix.
                            if (externalIDValue != "")
                            {
                                MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll Before convert, external ID value = " + externalIDValue);

                                dr[externalID.ExternalFieldName] = categoryPrefix + externalIDValue;

                                MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll After convert, external ID value = " + categoryPrefix + externalIDValue);
                            }
                        }

                        // The location and homeroom rewrites run only when a school location is
                        // supplied.
                        if (schoolLocation != null)
                        {

                            var location = rule.MappedFields
                                .Where(f => f.FieldID == DtsFields.Location.ID)
                                .FirstOrDefault();

                            if (location != null)
                            {
                                MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll Before convert, loc value = " + MqCenUtils.IfNull(dr[location.ExternalFieldName]));

                                // Every row gets the same school-level full name, whatever value
                                // the source row held.
                                var locationFullName = schoolLocation.ResolveFullName((int)LocationLevelType.School);
                                dr[location.ExternalFieldName] = locationFullName;

                                MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll, After convert, loc value = " + MqCenUtils.IfNull(dr[location.ExternalFieldName]));
                            }

                            var homeroom = rule.MappedFields
                                .Where(f => f.FieldID == DtsFields.Homeroom_Teacher.ID)
                                .FirstOrDefault();

                            if (homeroom != null)
                            {
                                string teacherLastName = MqCenUtils.IfNull(dr[homeroom.ExternalFieldName]);

                                // An empty name stays as it is. A non-empty name is replaced by
                                // the lookup result, which is "" when no teacher matches, so an
                                // unmatched last name clears the column.
                                if (teacherLastName != "")
                                {
                                    string teacherName = "";

                                    MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll Before convert, teacher value = " + teacherLastName);

                                    if (schoolLocation != null)
                                    {
                                        teacherName = LookupTeacher(teacherLastName, session, schoolLocation.ID);
                                    }

                                    dr[homeroom.ExternalFieldName] = teacherName;

                                    MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll, After convert, teacher value = " + MqCenUtils.IfNull(dr[homeroom.ExternalFieldName]));
                                }
                            }
                        }

                        var categoryField = rule.MappedFields
                            .Where(f => f.FieldID == DtsFields.Category.ID)
                            .FirstOrDefault();

                        if (categoryField != null)
                        {
                            // The column is checked first because a mapped category field need not
                            // be present in this table.
                            if (VNDataRow.ColumnExists(dr, categoryField.ExternalFieldName))
                            {
                                string staffType = VNDataRow.Get(dr, categoryField.ExternalFieldName);

                                // For example, a code of "1" becomes the Teacher category ID as a
                                // string, while "2", "4" or any other non-empty text becomes the
                                // Staff ID.
                                if (staffType != "")
                                {
                                    string categoryValue;

                                    int categoryID = (int)CategoryEnum.Staff;
                                    categoryValue = categoryID.ToString();

                                    MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll Before convert, staff type value = " + staffType);

                                    if (staffType == ((int)PSStaffType.Teacher).ToString())
                                    {
                                        categoryID = (int)CategoryEnum.Teacher;
                                        categoryValue = categoryID.ToString();
                                    }

                                    dr[categoryField.ExternalFieldName] = categoryValue;

                                    MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll, After convert, staff type value = " + MqCenUtils.IfNull(dr[categoryField.ExternalFieldName]));
                                }
                            }
                        }

                        // Built after the rewrites above, so the column conversions see the
                        // prefixed IDs, the school name, the teacher name and the category IDs.
                        var mappedRow = new MappedDataRow(rule.MappedFields, dr);

                        foreach (DataColumn col in records.Columns)
                        {
                            // Matches columns to mapped fields by caption, ignoring case; mappedField may
                            // be null for an unmapped column.
                            var mappedField = rule.MappedFields.Where(f => f.ExternalFieldName.ToLower() == col.Caption.ToLower()).FirstOrDefault();
                            // Runs once for every column in the table, including columns that no
                            // field maps to.
                            userDataConverter.ConvertMappedDataRowColumn(col, mappedRow, mappedField);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                throw;
            }
        }
         /// <summary>
         /// Returns the Name of the first account that has this last name, the Teacher category and
         /// this location ID, or "" when the input is empty or nothing matches.
         /// </summary>
         private string LookupTeacher(string teacherLastName, MqCensusSessionCore session, int schoolLocation)
        {
            string teacher = "";

            if (teacherLastName != "")
            {
                UserAccount ua = session.UserAccounts.FindFirst(DtsFields.Last_Name.Name, teacherLastName, DtsFields.Category.Name, (int)CategoryEnum.Teacher, DtsFields.Location.Name, schoolLocation);

                if (ua != null)
                {
                    teacher = ua.Name;
                }
            }

            return teacher;
        }

    }
}
