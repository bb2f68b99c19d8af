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
    /// <summary>
    /// Rewrites an exported roster table in place so its values match what the import rule expects,
    /// then runs the mapped column conversion on every row.
    /// </summary>
    class PowerSchoolDataConverter
    {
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
                CategoryEnum category;
                string categoryPrefix = "";
                UserDataConverter ud = new UserDataConverter(session);
                ud.ImportRule = rule;

                if (rule != null)
                {
                    var df = rule.DefaultValues.Find(x => x.FieldID == DtsFields.Category.ID);
                    if (df != null)
                    {
                        // Throws if the default value is not an integer; the catch below then
                        // stops the whole conversion.
                        category = (CategoryEnum)int.Parse(df.DefaultValue);

                        if (category == CategoryEnum.Student)
                        {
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

                    // A prefix is only set when the rule has a Student or Staff category default,
                    // so rule is known to be non-null here.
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
                            string s = MqCenUtils.IfNull(dr[externalID.ExternalFieldName]);

                            if (s != "")
                            {
                                MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll Before convert, external ID value = " + s);

                                // Student IDs become "s" plus the value and staff IDs "t" plus the
                                // value, e.g. 1234 becomes "s1234", keeping the two sets from
                                // colliding.
                                dr[externalID.ExternalFieldName] = categoryPrefix + s;

                                MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll After convert, external ID value = " + categoryPrefix + s);
                            }
                        }

                        // Location and homeroom are rewritten only when a school location is
                        // supplied.
                        if (schoolLocation != null)
                        {

                            var location = rule.MappedFields
                                .Where(f => f.FieldID == DtsFields.Location.ID)
                                .FirstOrDefault();

                            if (location != null)
                            {
                                MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll Before convert, loc value = " + MqCenUtils.IfNull(dr[location.ExternalFieldName]));

                                // Every row gets the same full name resolved at school level,
                                // whatever value the export held.
                                var f = schoolLocation.ResolveFullName((int)LocationLevelType.School);
                                dr[location.ExternalFieldName] = f;

                                MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll, After convert, loc value = " + MqCenUtils.IfNull(dr[location.ExternalFieldName]));
                            }

                            var homeroom = rule.MappedFields
                                .Where(f => f.FieldID == DtsFields.Homeroom_Teacher.ID)
                                .FirstOrDefault();

                            if (homeroom != null)
                            {
                                string tn = MqCenUtils.IfNull(dr[homeroom.ExternalFieldName]);

                                if (tn != "")
                                {
                                    string nm = "";

                                    MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll Before convert, teacher value = " + tn);

                                    // Always true at this point, since the enclosing block already
                                    // requires a school location.
                                    if (schoolLocation != null)
                                    {
                                        nm = LookupTeacher(tn, session, schoolLocation.ID);
                                    }

                                    // If no teacher account matches, the homeroom column is set to
                                    // empty rather than keeping the surname.
                                    dr[homeroom.ExternalFieldName] = nm;

                                    MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll, After convert, teacher value = " + MqCenUtils.IfNull(dr[homeroom.ExternalFieldName]));
                                }
                            }
                        }

                        // Runs for every row even when rule was null, so a null rule throws here
                        // and is caught below.
                        var sct = rule.MappedFields
                            .Where(f => f.FieldID == DtsFields.Category.ID)
                            .FirstOrDefault();

                        if (sct != null)
                        {
                            if (VNDataRow.ColumnExists(dr, sct.ExternalFieldName))
                            {
                                string sctVal = VNDataRow.Get(dr, sct.ExternalFieldName);

                                // Any non-empty staff type other than Teacher, including 0, 2, 3
                                // and 4, is mapped to the Staff category.
                                if (sctVal != "")
                                {
                                    string stf;

                                    int stfType = (int)CategoryEnum.Staff;
                                    stf = stfType.ToString();

                                    MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll Before convert, staff type value = " + sctVal);

                                    if (sctVal == ((int)PSStaffType.Teacher).ToString())
                                    {
                                        stfType = (int)CategoryEnum.Teacher;
                                        stf = stfType.ToString();
                                    }

                                    dr[sct.ExternalFieldName] = stf;

                                    MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll, After convert, staff type value = " + MqCenUtils.IfNull(dr[sct.ExternalFieldName]));
                                }
                            }
                        }

                        // Runs after the rewrites above, so the converters see prefixed IDs, the
                        // school location and mapped categories.
                        var mdr = new MappedDataRow(rule.MappedFields, dr);

                        foreach (DataColumn col in records.Columns)
                        {
                            // Matches columns to mapped fields by caption, ignoring case; mf may
                            // be null for an unmapped column.
                            var mf = rule.MappedFields.Where(f => f.ExternalFieldName.ToLower() == col.Caption.ToLower()).FirstOrDefault();
                            ud.ConvertMappedDataRowColumn(col, mdr, mf);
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
         /// Returns the name of the first Teacher account at the given location with this last
         /// name, or empty when none is found.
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
