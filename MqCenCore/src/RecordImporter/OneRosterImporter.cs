/*
 * Pulls schools, teachers and students from a OneRoster v1.1 REST service with a bearer token and
 * feeds them into the user import. Import pages through schools 100 at a time. For each school it
 * finds or creates a matching location, then imports that school's staff and then its students as
 * the global import settings allow, paging each list the same way. Every page becomes a DataTable,
 * gets a default category, is rewritten by OneRosterDataConverter and goes to the rule's Import
 * with a builtin group. The shared rule is initialized before the school loop, reset before each
 * staff or student pass, and finalized only after every school page succeeds.
 */
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text;
using System.Threading.Tasks;
using CyneZo;

namespace RecordImporter
{
    public class OneRosterImporter
    {
        private MqCensusSessionCore _session;
        private UserImportRule _importRule;
        /// <summary>
        /// Running totals that grow only after a school's staff or student pass completes without
        /// error. Nothing in the class resets them, and the last line of Import reports them.
        /// </summary>
        private int _totalStudents;
        private int _totalStaff;
        /// <summary>
        /// Sent as the bearer token on every client that GetHttpClient builds.
        /// </summary>
        private string _authToken = "";

        public OneRosterImporter(UserImportRule importRule, MqCensusSessionCore session, string authToken)
        {
            _session = session;
            _importRule = importRule;
            _authToken = authToken;
        }
        public async Task Import()
        {
            try
            {
                MqEventLog.LogInformation("Getting schools, students and staff");
                var client = GetHttpClient();
                string strQuery = "";

                // InitializeImport runs once before any page, so all schools share one import run,
                // which FinalizeImport closes at the end.
                _importRule.ImpRuleDefinition.InitializeImport(false);

                // import schools
                int intCurrentOffset = 0;
                bool boolMoreRecords = true;

                // Pages of 100; the loop ends when a page comes back with no school list, and a
                // failed status throws out of the whole import.
                while (boolMoreRecords)
                {
                    // Offsets step by the page size, giving 0, 100, 200 and so on to match
                    // limit=100.
                    strQuery = "ims/oneroster/v1p1/schools?limit=100&offset=" + intCurrentOffset;

                    MqEventLog.LogInformation("strQuery=" + strQuery);

                    var response = await client.GetAsync(strQuery).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        var schoolsString = await response.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation("schoolsString=" + schoolsString);
                        var schoolContainer = JsonConvert.DeserializeObject<Entities.OneRoster.OneRosterSchoolContainer>(schoolsString);
                        // An empty body (a null container) ends the loop, as a page without schools does.
                        boolMoreRecords = schoolContainer != null;
                        if (schoolContainer != null)
                        {
                            if (schoolContainer.orgs.school == null)
                            {
                                boolMoreRecords = false;
                            }
                            else
                            {
                                MqEventLog.LogInformation("Got" + schoolContainer.orgs.school.Count + "schools");

                                var schools = schoolContainer.orgs.school;
                                foreach (var school in schools)
                                {
                                    // AddLocation may return null. ImportStaff ignores the
                                    // location, while ImportStudents passes it on, where a null
                                    // skips the row rewrite for those students.
                                    var schoolLocation = AddLocation(school);

                                    if (ShouldImport(UserAccount.CategoryEnum.Teacher_Staff))
                                    {
                                        // ImportStaff and ImportStudents catch and log their own
                                        // errors. A failure at one school therefore does not stop
                                        // the other pass or the remaining schools.
                                        await ImportStaff(school, _importRule.ImpRuleDefinition, schoolLocation);
                                    }
                                    else
                                    {
                                        MqEventLog.LogWarning("Not importing staff from " + school.name
                                            + " because the setting for what to import says not to", MqEventLog.EventLogLevel.Informational1);
                                    }

                                    if (ShouldImport(UserAccount.CategoryEnum.Student))
                                    {
                                        await ImportStudents(school, _importRule.ImpRuleDefinition, schoolLocation);
                                    }
                                    else
                                    {
                                        MqEventLog.LogWarning("Not importing students from " + school.name
                                            + " because the setting for what to import says not to", MqEventLog.EventLogLevel.Informational1);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Thrown with the status code name as its message. The catch below logs
                        // it, and FinalizeImport is then skipped.
                        throw new Exception(response.StatusCode.ToString());
                    }
                    intCurrentOffset += 100;
                }
                // Reached only when the school loop ends normally.
                _importRule.ImpRuleDefinition.FinalizeImport(ImportRule.ImportStatus.Success);
                MqEventLog.LogInformation("Total students found=" + _totalStudents + " and staff=" + _totalStaff);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Returns the school's location, either matched by name or newly created as a country,
        /// city and school chain. It returns null when there is no match and the school has no
        /// metadata, when the school location cannot be added, or when an error is caught and
        /// logged.
        /// </summary>
        private VNLocation AddLocation(Entities.OneRoster.OneRosterSchoolDetail school)
        {
            VNLocation loc = null;
            try
            {
                Field locField = _session.Projects.GetUsersProject().Fields.GetField(UserAccount.DtsFields.Location);

                MqEventLog.LogInformation("looking for location " + school.name);
                // A match is used as it is; only a null result leads to building a new chain.
                VNLocation schoolLoc = _session.Locations.FindMatchOrCreateInLevel(school.name, null, locField, false);
                if (schoolLoc == null)
                {
                    MqEventLog.LogInformation("location not found, so create one");

                    if (school.metadata != null)
                    {
                        // create hierarchy elements as needed & switch to those to resolve parents
                        string strCountry = DefaultCountry();
                        // Adding a country that exists gives the existing one.
                        VNLocation parentLoc = new VNLocation(_session, 0)
                        {
                            ShortName = strCountry,
                            Level = VNLocation.LevelEnum.COUNTRY,
                            Status = Role.Status.Active
                        };
                        parentLoc.SetParentID(0);
                        // Add returns the new ID, which becomes the parent of the next level: the
                        // country goes under 0, the city under the country and the school under
                        // the city.
                        int intParentID = parentLoc.Add();
                       
                        VNLocation newLoc = new VNLocation(_session, 0)
                        {
                            ShortName = school.metadata.city,
                            Level = VNLocation.LevelEnum.CITY,
                            Country = strCountry,
                            Status = Role.Status.Active
                        };
                        newLoc.SetParentID(intParentID);
                        int intNewParentID = newLoc.Add();

                        VNLocation schoolLocation = new VNLocation(_session, 0)
                        {
                            ShortName = school.name,
                            Level = VNLocation.LevelEnum.SCHOOL,
                            Country = strCountry,
                            City = school.metadata.city,
                            Status = Role.Status.Active
                        };
                        schoolLocation.SetParentID(intNewParentID);
                        int newLocationID = schoolLocation.Add();
                        // A non-positive ID leaves loc null. Otherwise the stored location is
                        // loaded again by its ID.
                        if (newLocationID > 0)
                        {
                            loc = _session.Locations.Get(newLocationID);
                        }
                    }
 
                }
                else
                {
                    MqEventLog.LogInformation("Found location " + schoolLoc.ID);
                    loc = schoolLoc;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return loc;
        }

        /// <summary>
        /// Reads the global TypesToImport_OneRoster multi-choice setting. Student needs the value
        /// Students, while Teacher_Staff and Administrator need Staff. Any other category, a
        /// missing setting or a caught error gives false.
        /// </summary>
        private bool ShouldImport(UserAccount.CategoryEnum type)
        {
            bool doImport = false;

            try
            {
                MultiChoiceValues typesToImport = _session.Settings.GetRecord(ConfigurationItem.RecordIDs.Global).GetFieldValueMC(ConfigurationItem.DtsFields.TypesToImport_OneRoster);

                if (typesToImport != null)
                {
                    if (type == UserAccount.CategoryEnum.Student)
                    {
                        if (typesToImport.Values.Contains("Students"))
                        {
                            doImport = true;
                        }
                    }
                    else if (type == UserAccount.CategoryEnum.Teacher_Staff || type == UserAccount.CategoryEnum.Administrator)
                    {
                        if (typesToImport.Values.Contains("Staff"))
                        {
                            doImport = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return doImport;
        }

        /// <summary>
        /// Country name used for the country level and for the Country field of each location that
        /// AddLocation creates.
        /// </summary>
        public static string DefaultCountry()
        {
            return "USA";
        }

        /// <summary>
        /// Pages through one school's students by its sourceId. Each page is imported into the
        /// Students group with Student as the default category, and the school location drives the
        /// row rewrite.
        /// </summary>
        private async Task ImportStudents(Entities.OneRoster.OneRosterSchoolDetail school, ImportRule importRule, VNLocation schoolLocation)
        {
            try
            {
                MqEventLog.LogInformation("Getting Students");
                _importRule.Reset();

                var client = GetHttpClient();
                string strQuery = "";

                int intStudentCount = 0;

                // import students
                int intCurrentOffset = 0;
                bool boolMoreRecords = true;
                MqEventLog.LogInformation("Getting Students for " + school.name);
                while (boolMoreRecords)
                {
                    strQuery = "ims/oneroster/v1p1/schools/" + school.sourceId + "/students?limit=100&offset=" + intCurrentOffset;

                    MqEventLog.LogInformation("strQuery=" + strQuery);

                    var response = await client.GetAsync(strQuery).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        var studentString = await response.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation("studentString=" + studentString);
                        var studentContainer = JsonConvert.DeserializeObject<Entities.OneRoster.OneRosterStudentContainer>(studentString);
                        // An empty response body ends the loop, and so does a page with no student
                        // list.
                        boolMoreRecords = studentContainer != null;
                        if (studentContainer != null)
                        {
                            var students = studentContainer.users.student;
                            if (students == null)
                            {
                                boolMoreRecords = false;
                            }
                            else
                            {
                                MqEventLog.LogInformation("Got" + students.Count + "students");
                                // TotalProcessed is overwritten with each page's count rather than
                                // summed. For 137 students it is 100 after the first page and 37
                                // after the second.
                                _importRule.ImpRuleDefinition.TotalProcessed = students.Count;

                                ImportToDataTableConverter converter = new ImportToDataTableConverter(null);
                                converter.ConvertPropertiesInLowerLevels = true; // for converting location
                                DataTable dtRecords = converter.Convert<Entities.OneRoster.OneRosterStudentDetail>(students, _importRule.ImpRuleDefinition);

                                // track if we're doing user or staff imports - add the category to import the loader won't gen this
                                _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Category, ((int)UserAccount.CategoryEnum.Student).ToString());

                                // converter will resolve location before passing mapped rows on to import conversion
                                OneRosterDataConverter rowConverter = new OneRosterDataConverter();
                                // Rows are rewritten in place in dtRecords before the rule imports
                                // that same table.
                                rowConverter.ConvertAll(dtRecords, _session, _importRule.ImpRuleDefinition, schoolLocation);
                                _importRule.Import(dtRecords, new string[] { UserGroup.BuiltinGroups.Students.Name });

                                // The count comes from the page size, so it reflects records
                                // received, not how many Import accepted.
                                intStudentCount += students.Count;
                            }
                        }
                    }
                    else
                    {
                        throw new Exception(response.StatusCode.ToString());
                    }
                    intCurrentOffset += 100;
                }

                // importRule is the ImpRuleDefinition passed by Import. This runs only when every
                // page succeeded; a failed page throws to the catch, so neither the last-run data
                // nor _totalStudents is updated.
                importRule.SetLastRunData(ImportRule.ImportStatus.Success);
                _totalStudents += intStudentCount;
                MqEventLog.LogInformation("Found " + intStudentCount + " students at " + school.name);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Follows the same paging and import steps as ImportStudents, but uses the school's
        /// teachers endpoint and the Teachers group. Administrator is the default category, and no
        /// location rewrite is done.
        /// </summary>
        private async Task ImportStaff(Entities.OneRoster.OneRosterSchoolDetail school, ImportRule importRule, VNLocation schoolLocation)
        {
            try
            {
                MqEventLog.LogInformation("Getting Staff");
                _importRule.Reset();

                var client = GetHttpClient();
                string strQuery = "";

                int intStaffCount = 0;

                // import staff
                int intCurrentOffset = 0;
                bool boolMoreRecords = true;

                // A null school falls back to ID 0 in the query and to this name in the log. The
                // school loop in Import passes each listed school.
                string strSchoolID = "0";
                string strSchoolName = "district office";
                if (school != null)
                {
                    strSchoolID = school.sourceId;
                    strSchoolName = school.name;
                }

                MqEventLog.LogInformation("Getting Staff for " + strSchoolName);
                while (boolMoreRecords)
                {
                    strQuery = "ims/oneroster/v1p1/schools/" + strSchoolID + "/teachers?limit=100&offset=" + intCurrentOffset;

                    MqEventLog.LogInformation("strQuery=" + strQuery);

                    var response = await client.GetAsync(strQuery).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        var staffString = await response.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation("staffString=" + staffString);
                        var staffContainer = JsonConvert.DeserializeObject<Entities.OneRoster.OneRosterStaffContainer>(staffString);
                        boolMoreRecords = staffContainer != null;
                        if (staffContainer != null)
                        {
                            var staffs = staffContainer.users.staff;
                            if (staffs == null)
                            {
                                boolMoreRecords = false;
                            }
                            else
                            {
                                MqEventLog.LogInformation("Got" + staffs.Count + "staffs");
                                _importRule.ImpRuleDefinition.TotalProcessed = staffs.Count;

                                ImportToDataTableConverter converter = new ImportToDataTableConverter(null);
                                converter.ConvertPropertiesInLowerLevels = true; // for converting location
                                DataTable dtRecords = converter.Convert<Entities.OneRoster.OneRosterStaffDetail>(staffs, _importRule.ImpRuleDefinition);

                                // track if we're doing user or staff imports - add the category to import the loader won't gen this
                                _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Category, ((int)UserAccount.CategoryEnum.Administrator).ToString());

                                // converter will resolve location before passing mapped rows on to import conversion
                                OneRosterDataConverter rowConverter = new OneRosterDataConverter();
                                // A null school location makes ConvertAll skip the location and
                                // teacher rewrites, so staff rows go straight to the user
                                // converter.
                                rowConverter.ConvertAll(dtRecords, _session, _importRule.ImpRuleDefinition, null);
                                _importRule.Import(dtRecords, new string[] { UserGroup.BuiltinGroups.Teachers.Name });

                                intStaffCount += staffs.Count;
                            }
                        }
                    }
                    else
                    {
                        throw new Exception(response.StatusCode.ToString());
                    }
                    intCurrentOffset += 100;
                }

                // As with students, this runs only after all pages succeed, and only then does
                // _totalStaff grow.
                importRule.SetLastRunData(ImportRule.ImportStatus.Success);
                _totalStaff += intStaffCount;
                MqEventLog.LogInformation("Found " + intStaffCount + " staff at " + strSchoolName);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Builds a new client on each call, based at the rule's ServiceURL, asking for JSON and
        /// carrying the bearer token.
        /// </summary>
        private HttpClient GetHttpClient()
        {
            // The queries are relative, so by URI rules a path in ServiceURL is kept only when it
            // ends with a slash. A base ending in /or/ yields /or/ims/..., while one ending in /or
            // yields /ims/....
            var httpClient = new HttpClient { BaseAddress = new Uri(_importRule.ImpRuleDefinition.ServiceURL) };
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", string.Format("Bearer {0}", _authToken));

            return httpClient;
        }
    }
}
