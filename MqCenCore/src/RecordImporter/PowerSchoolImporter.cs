/*
 * Pulls a district's schools, students and staff from the PowerSchool ws/v1 REST endpoints and
 * feeds them into the census import rule as user records. Import is the main path. It resolves the
 * district to an organization and imports district-office staff. It then pages through schools 100
 * at a time, finding or creating a location for each school and importing that school's staff and
 * active students, also in pages of 100. Each page is deserialized with Newtonsoft, flattened into
 * a DataTable by ImportToDataTableConverter, and given default Organization, Category and, for
 * staff, Location values; student rows also get extension values through one extra request per
 * student. PowerSchoolDataConverter then runs and _importRule.Import stores the rows. All requests
 * share one lazily built HttpClient, and the extension-name list is cached per instance.
 * TestPowerSchoolExtensions and GetStudentCount reuse the same requests but only log results, then
 * close the session.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json;
using RecordImporter.Entities.PowerSchool;
using CyneZo;
namespace RecordImporter
{
    /// <summary>
    /// Holds one import run's state: the session, the rule, a single HttpClient, the cached
    /// extension list and running totals. The extension list is scanned once per instance, so
    /// mapping changes made to the rule after the first student page are not seen by the same
    /// instance.
    /// </summary>
    class PowerSchoolImporter
    {
        private MqCensusSessionCore _session = null;
        private UserImportRule _importRule = null;
        /// <summary>
        /// Running totals, summed across every school by ImportStudents and ImportStaff and
        /// reported in Import's final log line.
        /// </summary>
        private int _totalStudents = 0;
        private int _totalStaff = 0;
        /// <summary>
        /// Sent as a Bearer token in the Authorization header of every request through
        /// GetHttpClient.
        /// </summary>
        private string _authToken = "";
        /// <summary>
        /// Created on the first GetHttpClient call and reused by every later request from this
        /// instance.
        /// </summary>
        private HttpClient _client = null;
        /// <summary>
        /// Set once GetExtensionsFromMappings finishes a scan. From then on the cached _extensions
        /// value is returned, even when it is empty.
        /// </summary>
        private bool _extensionsRetreived = false;
        private string _extensions = "";
        /// <summary>
        /// Mapped external field names starting with this prefix denote PowerSchool extension
        /// fields written as EXT.extension.field, for example EXT.abc.field1.
        /// </summary>
        private const string EXTENSION_PREFIX = "EXT.";

        /// <summary>
        /// Only stores its arguments and makes no request. The service URL for the base address is
        /// read from the rule later, on first use of GetHttpClient.
        /// </summary>
        public PowerSchoolImporter(UserImportRule importRule, MqCensusSessionCore session, string authToken)
        {
            _session = session;
            _importRule = importRule;
            _authToken = authToken;
        }

        /// <summary>
        /// Dry run of the student path. It reads the district, the first page of up to 5 schools
        /// and, for each school, the first page of up to 10 active students. It runs the same table
        /// conversion, default values, extension filling and PowerSchoolDataConverter as
        /// ImportStudents, but logs mapped values through LogTestDetails instead of importing.
        /// There is no try block here, so any exception leaves the method to the caller.
        /// </summary>
        public async Task TestPowerSchoolExtensions()
        {
            HttpClient client = GetHttpClient();

            // Called before any default value is added, as Import also does.
            _importRule.ImpRuleDefinition.InitializeImport(false);

            string strQuery = "ws/v1/district?";

            MqEventLog.LogInformation("PowerSchoolImporter.GetDistrict strQuery=" + strQuery, MqEventLog.EventLogLevel.InfoSublevel1);
            HttpResponseMessage response = await client.GetAsync(strQuery).ConfigureAwait(false);
            // A failing status or a null body at any level here skips the nested work without
            // logging an error; control still reaches CloseSession.
            if (response.IsSuccessStatusCode)
            {
                string districtString = await response.Content.ReadAsStringAsync();
                MqEventLog.LogInformation("PowerSchoolImporter.GetDistrict districtString=" + districtString);
                PowerSchoolDistrictContainer objDistrict = JsonConvert.DeserializeObject<PowerSchoolDistrictContainer>(districtString);
                if (objDistrict != null)
                {
                    PowerSchoolDistrictDetail district = objDistrict.district;

                    // Only a sample is taken: at most five schools from the first page.
                    strQuery = "ws/v1/district/school?pagesize=5&page=1";
                    MqEventLog.LogInformation("PowerSchoolImporter.Import strQuery=" + strQuery);
                    response = await client.GetAsync(strQuery).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        string schoolsString = await response.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation("PowerSchoolImporter.Import schoolsString=" + schoolsString);
                        PowerSchoolSchoolContainer objSchools = JsonConvert.DeserializeObject<PowerSchoolSchoolContainer>(schoolsString);
                        if (objSchools != null)
                        {
                            if(objSchools.schools.school == null)
                            {
                                MqEventLog.LogInformation("PowerSchoolImporter.Import got no schools");
                            }
                            else
                            {
                                foreach (PowerSchoolSchoolDetail school in objSchools.schools.school)
                                {
                                    // Fetches only the first ten active students
                                    // (enroll_status==A) per school, with the same expansions list
                                    // that ImportStudents requests.
                                    strQuery = "ws/v1/school/" + school.id + "/student?q=school_enrollment.enroll_status==A&pagesize=10&page=1&expansions=demographics,addresses,phones,school_enrollment,contact,contact_info,initial_enrollment,schedule_setup,fees,lunch";

                                    MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents strQuery=" + strQuery);
                                    response = await client.GetAsync(strQuery).ConfigureAwait(false);
                                    if (response.IsSuccessStatusCode)
                                    {
                                        string studentString = await response.Content.ReadAsStringAsync();
                                        MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents studentString=" + studentString, MqEventLog.EventLogLevel.InfoSublevel1);
                                        PowerSchoolStudentContainer objStudents = JsonConvert.DeserializeObject<PowerSchoolStudentContainer>(studentString);
                                        if (objStudents != null)
                                        {
                                            List<PowerSchoolStudentDetail> students = objStudents.students.student;
                                            if (students == null)
                                            {
                                                MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents got no students");
                                                // continue moves on to the next school rather than
                                                // ending the test.
                                                continue;
                                            }

                                            MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents got " + students.Count + " students");
                                            ImportToDataTableConverter converter = new ImportToDataTableConverter(null);
                                            converter.ConvertPropertiesInLowerLevels = true;
                                            DataTable dataTable = converter.Convert(students, _importRule.ImpRuleDefinition);

                                            // Unlike ImportStudents, the Organization default here
                                            // is the district's name rather than an organization
                                            // record ID, because this path makes no AddDistrict
                                            // lookup.
                                            if (district != null)
                                            {
                                                _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Organization, district.name);
                                            }
                                            _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Category, ((int)UserAccount.CategoryEnum.Student).ToString());

                                            await AddExtensionData(dataTable, UserAccount.CategoryEnum.Student);

                                            PowerSchoolDataConverter dataConverter = new PowerSchoolDataConverter();
                                            // No school location is resolved in the test path, so
                                            // null is passed where ImportStudents passes the
                                            // school's location.
                                            dataConverter.ConvertAll(dataTable, _session, _importRule.ImpRuleDefinition, null);

                                            // Field captions come from the RecordProfile template
                                            // project; a mapped field ID missing from that project
                                            // is logged as the bare ID.
                                            LogTestDetails(dataTable, _importRule.ImpRuleDefinition.MappedFields, _session.Projects.Get(VNProject.ProjTemplate.RecordProfile));
                                            dataTable = null;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Closes the session given to the constructor once the test pass ends, whether or not
            // the requests succeeded.
            _session.CloseSession();
        }

        /// <summary>
        /// Counts students per school for the district and writes a summary log entry, without
        /// importing anything. When conditionsQuery is non-empty it is appended as the q= filter;
        /// an empty value counts every student the school endpoint returns.
        /// </summary>
        public async Task GetStudentCount(string conditionsQuery)
        {
            string logResults = "";
            int districtCount = 0;
            HttpClient client = GetHttpClient();

            string strQuery = "ws/v1/district?";
            MqEventLog.LogInformation("PowerSchoolImporter.GetDistrict strQuery=" + strQuery, MqEventLog.EventLogLevel.InfoSublevel1);
            HttpResponseMessage response = await client.GetAsync(strQuery).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                string districtString = await response.Content.ReadAsStringAsync();
                MqEventLog.LogInformation("PowerSchoolImporter.GetDistrict districtString=" + districtString, MqEventLog.EventLogLevel.InfoSublevel1);
                PowerSchoolDistrictContainer objDistrict = JsonConvert.DeserializeObject<PowerSchoolDistrictContainer>(districtString);
                if (objDistrict != null)
                {
                    // Only the first page of up to 100 schools is read here, whereas Import pages
                    // through every school.
                    strQuery = "ws/v1/district/school?pagesize=100&page=1";
                    MqEventLog.LogInformation("PowerSchoolImporter.Import strQuery=" + strQuery, MqEventLog.EventLogLevel.InfoSublevel1);
                    response = await client.GetAsync(strQuery).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        string schoolsString = await response.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation("PowerSchoolImporter.Import schoolsString=" + schoolsString, MqEventLog.EventLogLevel.InfoSublevel1);
                        PowerSchoolSchoolContainer objSchools = JsonConvert.DeserializeObject<PowerSchoolSchoolContainer>(schoolsString);
                        if (objSchools != null)
                        {
                            if (objSchools.schools.school == null)
                            {
                                MqEventLog.LogInformation("PowerSchoolImporter.Import got no schools");
                            }
                            else
                            {
                                int schoolCount = 0;
                                foreach (PowerSchoolSchoolDetail school in objSchools.schools.school)
                                {
                                    // These counters restart for each school, while schoolCount
                                    // numbers the lines of the summary.
                                    int countPerSchool = 0;
                                    int intCurrentPage = 0;
                                    bool boolMoreRecords = true;
                                    schoolCount = schoolCount + 1;
                                    MqEventLog.LogInformation("Getting Students for " + school.name);
                                    // Requests pages of 100 until the body deserializes to null or
                                    // carries no student list. For example, 230 students give
                                    // pages of 100, 100 and 30, then page 4 has no list, leaving
                                    // countPerSchool at 230.
                                    while (boolMoreRecords)
                                    {
                                        intCurrentPage = intCurrentPage + 1;
                                        strQuery = "ws/v1/school/" + school.id + "/student?pagesize=100&page=" + intCurrentPage;
                                        if (!string.IsNullOrEmpty(conditionsQuery))
                                        {
                                            // The condition text is appended exactly as given,
                                            // with no URL encoding.
                                            strQuery = strQuery + "&q=" + conditionsQuery;
                                        }

                                        MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents strQuery=" + strQuery, MqEventLog.EventLogLevel.InfoSublevel1);
                                        response = await client.GetAsync(strQuery).ConfigureAwait(false);
                                        if (response.IsSuccessStatusCode)
                                        {
                                            string studentString = await response.Content.ReadAsStringAsync();
                                            MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents studentString=" + studentString, MqEventLog.EventLogLevel.InfoSublevel1);
                                            PowerSchoolStudentContainer objStudents = JsonConvert.DeserializeObject<PowerSchoolStudentContainer>(studentString);
                                            boolMoreRecords = objStudents != null;
                                            if (objStudents != null)
                                            {
                                                List<PowerSchoolStudentDetail> students = objStudents.students.student;
                                                if (students == null)
                                                {
                                                    boolMoreRecords = false;
                                                }
                                                else
                                                {
                                                    countPerSchool = countPerSchool + students.Count;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // A non-success status throws, and nothing in this
                                            // method catches it, so counting stops and the
                                            // exception goes to the caller.
                                            throw new Exception(response.StatusCode.ToString());
                                        }
                                    }

                                    // For example, the second school with 230 students adds the
                                    // line "2) <school name> = 230" to the summary.
                                    logResults = logResults + schoolCount + ") " + school.name + " = " + countPerSchool + "\r\n";
                                    districtCount = districtCount + countPerSchool;
                                }
                            }
                        }

                        // Written at warning level with the query text and the district total.
                        // This also runs when the school list was missing, giving an empty summary
                        // and a total of 0.
                        MqEventLog.LogWarning("\r\nUsing query " + conditionsQuery + "\r\n\r\n" + logResults + "\r\nDistrict total = " + districtCount);
                    }
                }
            }

            _session.CloseSession();
        }

        /// <summary>
        /// Logs one entry per row listing only the columns whose name matches a mapped field's
        /// external name, ignoring case. Each value is labelled with the field caption and ID when
        /// the project has that field, otherwise with the ID alone. Unmapped columns are left out,
        /// and when mappedFields is null every entry holds just the student number.
        /// </summary>
        private void LogTestDetails(DataTable dataTable, List<MappedField> mappedFields, VNProject usersProject)
        {
            int studentNum = 1;
            foreach (DataRow row in dataTable.Rows)
            {
                string colString = "";
                foreach (DataColumn col in row.Table.Columns)
                {
                    string colName = col.ColumnName;
                    if (mappedFields != null)
                    {
                        // When several mappings share an external name ignoring case, the first
                        // one in the list is used.
                        MappedField mappedField = mappedFields.Where(f => { return f.ExternalFieldName.Equals(colName, StringComparison.CurrentCultureIgnoreCase); }).FirstOrDefault();
                        if (mappedField != null)
                        {
                            string fieldString = mappedField.FieldID.ToString();
                            if (usersProject.Fields.Exists(mappedField.FieldID))
                            {
                                fieldString = usersProject.Fields.GetField(mappedField.FieldID).Caption + "-" + mappedField.FieldID;
                            }
                            colString = colString + colName + " (" + fieldString + ") = " + VNDataRow.Get(row, colName) + "\r\n";
                        }
                    }
                }

                MqEventLog.LogInformation("student " + studentNum + "\r\n" + colString);
                studentNum++;
            }
        }

        /// <summary>
        /// The full import. It resolves the district to an organization and imports district-office
        /// staff, then pages through schools, finding or creating each school's location and
        /// importing its staff and students, and finally finalizes the rule. The outer catch only
        /// logs, so callers see no failure. Errors inside ImportStaff and ImportStudents are logged
        /// there and the loop goes on to the next school.
        /// </summary>
        public async Task Import()
        {
            try
            {
                MqEventLog.LogInformation("PowerSchoolImporter.Import: Getting schools, students and staff", MqEventLog.EventLogLevel.InfoSublevel2);
                HttpClient client = GetHttpClient();

                // Must run before ImportStaff and ImportStudents add default values and call
                // Import.
                _importRule.ImpRuleDefinition.InitializeImport(false);

                PowerSchoolDistrictDetail district = null;
                PowerSchoolDistrictContainer objDistrict = null;
                string strQuery = "ws/v1/district?";
                MqEventLog.LogInformation("PowerSchoolImporter.GetDistrict strQuery=" + strQuery, MqEventLog.EventLogLevel.InfoSublevel2);
                HttpResponseMessage response = await client.GetAsync(strQuery).ConfigureAwait(false);
                // A failing district request or a null body leaves district null. AddDistrict then
                // returns 0, the organization is built with ID 0, and no Organization default is
                // added later, because both importers require a districtID above 0.
                if (response.IsSuccessStatusCode)
                {
                    string districtString = await response.Content.ReadAsStringAsync();
                    MqEventLog.LogInformation("PowerSchoolImporter.GetDistrict districtString=" + districtString, MqEventLog.EventLogLevel.InfoSublevel2);
                    objDistrict = JsonConvert.DeserializeObject<PowerSchoolDistrictContainer>(districtString);
                    if (objDistrict != null)
                    {
                        district = objDistrict.district;
                    }
                }

                int districtID = AddDistrict(district);
                _importRule.ImpRuleDefinition.Organization = new OrganizationAccount(_session, districtID);

                // District-level staff are fetched with school ID 0 in ImportStaff and logged as
                // the district office.
                if (ShouldImport(UserAccount.CategoryEnum.Staff))
                {
                    await ImportStaff(null, _importRule.ImpRuleDefinition, districtID, null);
                }
                else
                {
                    MqEventLog.LogWarning("Not importing district staff because the setting for what to import says not to", MqEventLog.EventLogLevel.InfoSublevel2);
                }

                // Schools are paged the same way as people: keep requesting until the body is null
                // or has no school list. For example, 130 schools give a page of 100, then a page
                // of 30, then page 3 has no list and the loop ends.
                int intCurrentPage = 0;
                bool boolMoreRecords = true;
                while (boolMoreRecords)
                {
                    intCurrentPage = intCurrentPage + 1;
                    strQuery = "ws/v1/district/school?pagesize=100&page=" + intCurrentPage;
                    MqEventLog.LogInformation("PowerSchoolImporter.Import strQuery=" + strQuery, MqEventLog.EventLogLevel.InfoSublevel2);
                    response = await client.GetAsync(strQuery).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        string schoolsString = await response.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation("PowerSchoolImporter.Import schoolsString=" + schoolsString, MqEventLog.EventLogLevel.InfoSublevel2);
                        PowerSchoolSchoolContainer objSchools = JsonConvert.DeserializeObject<PowerSchoolSchoolContainer>(schoolsString);
                        boolMoreRecords = objSchools != null;
                        if (objSchools != null)
                        {
                            if (objSchools.schools.school == null)
                            {
                                boolMoreRecords = false;
                            }
                            else
                            {
                                MqEventLog.LogInformation("PowerSchoolImporter.Import got" + objSchools.schools.school.Count + "schools", MqEventLog.EventLogLevel.InfoSublevel2);
                                foreach (PowerSchoolSchoolDetail school in objSchools.schools.school)
                                {
                                    // Null when no match is found and the school has no physical
                                    // address, or on a logged error. ImportStaff then adds no
                                    // Location default, and ImportStudents passes null to the
                                    // converter.
                                    VNLocation schoolLocation = AddLocation(school);

                                    // Base and Staff both map to the "Staff" choice in
                                    // ShouldImport, so this check agrees with the district staff
                                    // check above.
                                    if (ShouldImport(UserAccount.CategoryEnum.Base))
                                    {
                                        await ImportStaff(school, _importRule.ImpRuleDefinition, districtID, schoolLocation);
                                    }
                                    else
                                    {
                                        MqEventLog.LogWarning("Not importing staff from " + school.name + " because the setting for what to import says not to", MqEventLog.EventLogLevel.InfoSublevel2);
                                    }

                                    if (ShouldImport(UserAccount.CategoryEnum.Student))
                                    {
                                        await ImportStudents(school, _importRule.ImpRuleDefinition, districtID, schoolLocation);
                                    }
                                    else
                                    {
                                        MqEventLog.LogWarning("Not importing students from " + school.name + " because the setting for what to import says not to", MqEventLog.EventLogLevel.InfoSublevel2);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // A failing school-page status throws to the catch below, which logs it;
                        // FinalizeImport is then not reached.
                        throw new Exception(response.StatusCode.ToString());
                    }
                }

                // Runs once, after every school page has been handled.
                _importRule.ImpRuleDefinition.FinalizeImport(1);
                MqEventLog.LogInformation("PowerSchool Importer - Total students found=" + _totalStudents + " and staff=" + _totalStaff, MqEventLog.EventLogLevel.InfoSublevel2);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Resolves the district to an organization ID in this order: match on the PowerSchool
        /// uuid, then match on name, then the import rule configuration's default organization, and
        /// finally a new organization created with the uuid and name. Returns 0 for a null district
        /// or when any step throws, since the catch only logs.
        /// </summary>
        private int AddDistrict(PowerSchoolDistrictDetail district)
        {
            int districtID = 0;
            try
            {
                if (district != null)
                {
                    OrganizationCollection organizations = new OrganizationCollection(_session);
                    // An empty uuid skips the external-ID lookup and goes straight to the name
                    // match.
                    if (!string.IsNullOrEmpty(district.uuid))
                    {
                        OrganizationAccount tmpOrg = organizations.FindWithExternalID_Powerschool(district.uuid);
                        if (tmpOrg != null)
                        {
                            districtID = tmpOrg.ID;
                        }
                    }

                    // For example, if the uuid is unknown but an organization with the district's
                    // name exists, that organization's ID is used and no new record is created.
                    if (districtID <= 0)
                    {
                        if (organizations.Exists(district.name))
                        {
                            districtID = organizations.Get(district.name).ID;
                        }
                        else
                        {
                            // The import may have a default organization that it would override with the one from the import. If no organization comes from the
                            // import, then use the import rule's default organization
                            ConfigurationItem config = new ConfigurationItem(_session);
                            config.ID = (int)ConfigurationItem.RecordIDs.ImportRule;
                            int defaultOrgID = config.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Organization);
                            // A configured default of 0 or below falls through to creating a new
                            // organization.
                            if (defaultOrgID > 0)
                            {
                                districtID = defaultOrgID;
                            }
                        }

                        if (districtID <= 0)
                        {
                            // need to add a new organization
                            UserAccountBase newOrg = new UserAccountBase();
                            newOrg.ExternalID_PowerSchool = district.uuid;
                            newOrg.Name = district.name;
                            // Create's return value becomes the ID returned to Import.
                            districtID = organizations.Create(newOrg);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return districtID;
        }


        /// <summary>
        /// Finds a location matching the school name through FindMatchOrCreateInLevel against the
        /// users project's Location field. When none is returned, it builds a Country, then state,
        /// then District chain from the school's physical address and returns the district-level
        /// entry, which carries the school's name. Returns null when nothing is found and the
        /// school has no physical address, or when an exception is logged.
        /// </summary>
        private VNLocation AddLocation(PowerSchoolSchoolDetail school)
        {
            VNLocation schoolLocation = null;

            try
            {
                Field fldLocation = _session.Projects.GetUsersProject().Fields.GetField(UserAccount.DtsFields.Location);
                MqEventLog.LogInformation("looking for location " + school.name, MqEventLog.EventLogLevel.InfoSublevel1);
                VNLocation tmpLoc = _session.Locations.FindMatchOrCreateInLevel(school.name, null, fldLocation, false);

                if (tmpLoc == null)
                {
                    MqEventLog.LogInformation("location not found, so create one", MqEventLog.EventLogLevel.InfoSublevel1);
                    if (school.addresses != null)
                    {
                        if (school.addresses.physical != null)
                        {
                            string countryName = DefaultCountry();

                            // First add the Country
                            VNLocation countryLoc = new VNLocation(_session, 0);
                            countryLoc.ShortName = countryName;
                            countryLoc.Level = VNLocation.LevelEnum.Country;
                            countryLoc.Status = Role.Status.Active;
                            countryLoc.SetParentID(0); // add to root
                            int countryLocID = countryLoc.Add();

                            // Second add the state
                            VNLocation stateLoc = new VNLocation(_session, 0);
                            // The state-level entry is named from the school's physical address
                            // state.
                            stateLoc.ShortName = school.addresses.physical.state_province;
                            stateLoc.Level = VNLocation.LevelEnum.StateProvinceRegion;
                            stateLoc.Country = countryName;
                            stateLoc.Status = Role.Status.Active;
                            stateLoc.SetParentID(countryLocID);
                            int stateLocID = stateLoc.Add();

                            // Add the District Level Location
                            VNLocation districtLoc = new VNLocation(_session, 0);
                            districtLoc.ShortName = school.name;
                            districtLoc.Level = VNLocation.LevelEnum.District;
                            districtLoc.Country = countryName;
                            districtLoc.City = school.addresses.physical.city;
                            districtLoc.Status = Role.Status.Active;
                            districtLoc.SetParentID(stateLocID);
                            int districtLocID = districtLoc.Add();

                            // If the district-level Add returns 0 or less, schoolLocation stays
                            // null.
                            if (districtLocID > 0)
                            {
                                schoolLocation = _session.Locations.Get(districtLocID);
                            }
                        }
                    }
                }
                else
                {
                    MqEventLog.LogInformation("Found location " + tmpLoc.ID, MqEventLog.EventLogLevel.InfoSublevel1);
                    schoolLocation = tmpLoc;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return schoolLocation;
        }

        /// <summary>
        /// The fixed country name that AddLocation uses for the country-level entry and as the
        /// Country of the state and district entries it creates.
        /// </summary>
        public static string DefaultCountry()
        {
            return "USA";
        }

        /// <summary>
        /// Pages through one school's active students 100 at a time and imports each page as its
        /// own batch into the built-in Students group, then records the run status and adds the
        /// school's count to _totalStudents. A failure on any page is logged here and not rethrown,
        /// so Import continues with the next school.
        /// </summary>
        private async Task ImportStudents(PowerSchoolSchoolDetail school, ImportRule importRule, int districtID, VNLocation schoolLocation)
        {
            try
            {
                MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents: Getting Students", MqEventLog.EventLogLevel.InfoSublevel1);
                // Reset runs once per school, before the page loop; the default values below are
                // added again on every page.
                _importRule.Reset();

                HttpClient client = GetHttpClient();

                int studentCount = 0;
                int intCurrentPage = 0;
                bool boolMoreRecords = true;
                MqEventLog.LogInformation("Getting Students for " + school.name, MqEventLog.EventLogLevel.InfoSublevel1);
                while (boolMoreRecords)
                {
                    intCurrentPage = intCurrentPage + 1;

                    // Query for only active students
                    string strQuery = "ws/v1/school/" + school.id + "/student?q=school_enrollment.enroll_status==A&pagesize=100&page=" + intCurrentPage + "&expansions=demographics,addresses,phones,school_enrollment,contact,contact_info,initial_enrollment,schedule_setup,fees,lunch";

                    MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents strQuery=" + strQuery, MqEventLog.EventLogLevel.InfoSublevel1);
                    HttpResponseMessage response = await client.GetAsync(strQuery).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        string studentString = await response.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents studentString=" + studentString, MqEventLog.EventLogLevel.InfoSublevel1);
                        PowerSchoolStudentContainer objStudents = JsonConvert.DeserializeObject<PowerSchoolStudentContainer>(studentString);
                        // The loop ends when a page body deserializes to null or its student list
                        // is null.
                        boolMoreRecords = objStudents != null;
                        if (objStudents != null)
                        {
                            List<PowerSchoolStudentDetail> students = objStudents.students.student;
                            if (students == null)
                            {
                                boolMoreRecords = false;
                            }
                            else
                            {
                                MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents got" + students.Count + "students", MqEventLog.EventLogLevel.InfoSublevel1);

                                // Holds this page's count, not a running total; for example, 230
                                // students set it to 100, then 100, then 30.
                                _importRule.ImpRuleDefinition.TotalProcessed = students.Count;
                                ImportToDataTableConverter converter = new ImportToDataTableConverter(null);
                                converter.ConvertPropertiesInLowerLevels = true;
                                DataTable dataTable = converter.Convert(students, _importRule.ImpRuleDefinition);

                                if (districtID > 0)
                                {
                                    // There may already be a default organization, but if a PowerSchool district comes in,
                                    // the default organization is overwritten
                                    _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Organization, districtID.ToString());
                                }
                                _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Category, ((int)UserAccount.CategoryEnum.Student).ToString());

                                // Extension columns and values are filled before conversion, so
                                // ConvertAll and Import see them alongside the other mapped
                                // columns.
                                await AddExtensionData(dataTable, UserAccount.CategoryEnum.Student);

                                PowerSchoolDataConverter dataConverter = new PowerSchoolDataConverter();
                                // Students receive the school location through the converter,
                                // while staff receive it as a Location default value instead.
                                dataConverter.ConvertAll(dataTable, _session, _importRule.ImpRuleDefinition, schoolLocation);

                                _importRule.Import(dataTable, new string[] { UserGroup.BuiltinGroups.Students.Name });
                                studentCount = studentCount + students.Count;
                            }
                        }
                    }
                    else
                    {
                        // The throw reaches the catch below and is only logged. Pages already
                        // imported stay imported, but this school's count is not added to
                        // _totalStudents and SetLastRunData is not called.
                        throw new Exception(response.StatusCode.ToString());
                    }
                }

                // Called on the definition that Import passes in, once per school after all its
                // pages succeed.
                importRule.SetLastRunData(ImportRule.ImportStatus.Success);
                _totalStudents = _totalStudents + studentCount;
                MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents found " + studentCount + " students at " + school.name, MqEventLog.EventLogLevel.InfoSublevel2);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Same page loop as ImportStudents, but for the staff endpoint with the addresses, emails,
        /// phones and school_affiliations expansions; each page is imported into the built-in
        /// Teachers group. A null school means district-level staff, fetched with school ID 0.
        /// </summary>
        private async Task ImportStaff(PowerSchoolSchoolDetail school, ImportRule importRule, int districtID, VNLocation schoolLocation)
        {
            try
            {
                MqEventLog.LogInformation("PowerSchoolImporter.ImportStaff: Getting Staff", MqEventLog.EventLogLevel.InfoSublevel1);
                _importRule.Reset();

                HttpClient client = GetHttpClient();

                int staffCount = 0;
                int intCurrentPage = 0;
                bool boolMoreRecords = true;

                // These defaults apply to the district-level call, where no school is given.
                string schoolID = "0";
                string schoolName = "district office";
                if (school != null)
                {
                    schoolID = school.id;
                    schoolName = school.name;
                }

                MqEventLog.LogInformation("Getting Staff for " + schoolName, MqEventLog.EventLogLevel.InfoSublevel1);
                while (boolMoreRecords)
                {
                    intCurrentPage = intCurrentPage + 1;
                    string strQuery = "ws/v1/school/" + schoolID + "/staff?pagesize=100&page=" + intCurrentPage + "&expansions=addresses,emails,phones,school_affiliations";
                    MqEventLog.LogInformation("PowerSchoolImporter.ImportStaff strQuery=" + strQuery, MqEventLog.EventLogLevel.InfoSublevel1);
                    HttpResponseMessage response = await client.GetAsync(strQuery).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        string staffString = await response.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation("PowerSchoolImporter.ImportStaff staffString=" + staffString, MqEventLog.EventLogLevel.InfoSublevel1);
                        PowerSchoolStaffContainer objStaffs = JsonConvert.DeserializeObject<PowerSchoolStaffContainer>(staffString);
                        boolMoreRecords = objStaffs != null;
                        if (objStaffs != null)
                        {
                            List<PowerSchoolStaffDetail> staffs = objStaffs.staffs.staff;
                            if (staffs == null)
                            {
                                boolMoreRecords = false;
                            }
                            else
                            {
                                MqEventLog.LogInformation("PowerSchoolImporter.ImportStaff got" + staffs.Count + "staffs", MqEventLog.EventLogLevel.InfoSublevel1);

                                _importRule.ImpRuleDefinition.TotalProcessed = staffs.Count;
                                ImportToDataTableConverter converter = new ImportToDataTableConverter(null);
                                converter.ConvertPropertiesInLowerLevels = true;
                                DataTable dataTable = converter.Convert(staffs, _importRule.ImpRuleDefinition);

                                if (districtID > 0)
                                {
                                    _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Organization, districtID.ToString());
                                }

                                if (schoolLocation != null)
                                {
                                    // The Location default is the location's full name resolved at
                                    // District level, not a location ID.
                                    _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Location, GetSchoolFullName(schoolLocation));
                                }

                                _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Category, ((int)UserAccount.CategoryEnum.Staff).ToString());

                                PowerSchoolDataConverter dataConverter = new PowerSchoolDataConverter();
                                // No location is passed here, because staff carry it in the
                                // Location default value set above.
                                dataConverter.ConvertAll(dataTable, _session, _importRule.ImpRuleDefinition, null);

                                _importRule.Import(dataTable, new string[] { UserGroup.BuiltinGroups.Teachers.Name });
                                staffCount = staffCount + staffs.Count;
                            }
                        }
                    }
                    else
                    {
                        // As with students, the throw is only logged by the catch below, so this
                        // school's staff total and last-run status are skipped.
                        throw new Exception(response.StatusCode.ToString());
                    }
                }

                importRule.SetLastRunData(ImportRule.ImportStatus.Success);
                _totalStaff = _totalStaff + staffCount;
                MqEventLog.LogInformation("PowerSchoolImporter.ImportStaff found " + staffCount + " staff at " + schoolName, MqEventLog.EventLogLevel.InfoSublevel2);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Fills extension values for student tables only; other categories leave the table
        /// untouched. It needs a non-empty extension list and a mapping for the
        /// ExternalID_PowerSchool field. That mapped column's value in each row is the student ID
        /// for a per-student request, and the requests run one at a time.
        /// </summary>
        private async Task AddExtensionData(DataTable dataTable, UserAccount.CategoryEnum type)
        {
            try
            {
                string extensions = "";
                if (type == UserAccount.CategoryEnum.Student) // will only get student extensions for now
                {
                    extensions = GetExtensionsFromMappings();
                    MqEventLog.LogInformation("AddExtensionData extensions=" + extensions, MqEventLog.EventLogLevel.InfoSublevel1);


                    if (!string.IsNullOrEmpty(extensions))
                    {
                        // Columns are added before any value is written, so FillStudentExtensions
                        // can set row cells by column name.
                        AddExtensionMappingColumnsToTable(dataTable);
                        List<MappedField> fields = _importRule.ImpRuleDefinition.MappedFields;
                        // Without a mapping for the PowerSchool external ID, the extension columns
                        // exist but stay empty.
                        MappedField mappedField = fields.Where(f => { return f.FieldID == UserAccount.DtsFields.ExternalID_PowerSchool.ID; }).FirstOrDefault();
                        if (mappedField != null)
                        {
                            foreach (DataRow row in dataTable.Rows)
                            {
                                string studentID = MqCenUtils.IfNull(row[mappedField.ExternalFieldName]);
                                // For example, "12345" triggers a request, while an empty or
                                // non-numeric ID such as "A12" leaves that row's extension columns
                                // empty.
                                if (studentID != "" && MqCenUtils.IsNumeric(studentID))
                                {
                                    await FillStudentExtensions(MqCenUtils.IfNullL(studentID), row, extensions);
                                }
                            }
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

        }

        /// <summary>
        /// Builds a comma-separated list of distinct extension names from the mapped EXT. fields
        /// and caches it for the instance. For example, mappings EXT.abc.f1, EXT.abc.f2 and
        /// EXT.xyz.f give "abc,xyz".
        /// </summary>
        private string GetExtensionsFromMappings()
        {
            string extensions = "";
            try
            {
                if (!_extensionsRetreived)
                {
                    List<string> extList = new List<string>();

                    foreach (MappedField field in _importRule.ImpRuleDefinition.MappedFields)
                    {
                        if (field.ExternalFieldName.StartsWith(EXTENSION_PREFIX))
                        {
                            string extName = "";
                            string[] fieldParts = field.ExternalFieldName.Split(new char[] { '.' });
                            // Split on dots takes the second part. "EXT." alone yields an empty
                            // name, which is skipped, while "EXT.abc" still counts abc as an
                            // extension.
                            if (fieldParts.Length >= 2)
                            {
                                extName = fieldParts[1];
                                if (!string.IsNullOrEmpty(extName) && !extList.Exists(x => { return x == extName; }))
                                {
                                    MqEventLog.LogInformation("Adding extension " + extName, MqEventLog.EventLogLevel.InfoSublevel1);
                                    extList.Add(extName);
                                }
                            }
                        }
                    }

                    if (extList.Count > 0)
                    {
                        extensions = string.Join(",", extList);
                    }
                    // Stored even when empty, so later calls skip the scan. If the scan throws,
                    // the flag stays false and the next call scans again.
                    _extensions = extensions;
                    _extensionsRetreived = true;
                }
                MqEventLog.LogInformation("GetExtensionsFromMappings returning " + _extensions, MqEventLog.EventLogLevel.InfoSublevel1);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return _extensions;
        }

        /// <summary>
        /// Adds one string column for each mapped EXT. field not already in the table, named with
        /// the full external name such as EXT.abc.field1. The Contains check prevents a duplicate
        /// column when two mappings share a name.
        /// </summary>
        private void AddExtensionMappingColumnsToTable(DataTable dataTable)
        {
            try
            {
                foreach (MappedField field in _importRule.ImpRuleDefinition.MappedFields)
                {
                    if (field.ExternalFieldName.StartsWith(EXTENSION_PREFIX) && !dataTable.Columns.Contains(field.ExternalFieldName))
                    {
                        MqEventLog.LogInformation("Adding extension column " + field.ExternalFieldName, MqEventLog.EventLogLevel.InfoSublevel1);
                        DataColumn dc = new DataColumn(field.ExternalFieldName);
                        dc.DataType = typeof(string);
                        dataTable.Columns.Add(dc);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

        }

        /// <summary>
        /// Requests one student with the given extensions and copies matching extension field
        /// values into the row. Only the response's single _table_extension is compared, so
        /// mappings naming any other extension stay unset. For example, mapping EXT.abc.field1 with
        /// table name abc and field field1 holding "Y" sets row["EXT.abc.field1"] to "Y".
        /// </summary>
        private async Task FillStudentExtensions(int studentID, DataRow row, string extensions)
        {
            try
            {
                HttpClient client = GetHttpClient();

                // The extension list is appended exactly as built, with no URL encoding.
                string strQuery = "ws/v1/student/" + studentID + "?extensions=" + extensions;

                MqEventLog.LogInformation("PowerSchoolImporter.GetStudentExtensions strQuery=" + strQuery, MqEventLog.EventLogLevel.InfoSublevel1);
                HttpResponseMessage response = await client.GetAsync(strQuery).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    string studentStringWithExtensions = await response.Content.ReadAsStringAsync();
                    MqEventLog.LogInformation("studentStringWithExtensions=" + studentStringWithExtensions, MqEventLog.EventLogLevel.InfoSublevel1);
                    PowerSchoolStudentExt obj = JsonConvert.DeserializeObject<PowerSchoolStudentExt>(studentStringWithExtensions);
                    // A missing level anywhere in this chain leaves the row unchanged, and a
                    // failing status does the same.
                    if (obj != null && obj.student._extension_data != null && obj.student._extension_data._table_extension != null && obj.student._extension_data._table_extension._field != null)
                    {
                        foreach (MappedField field in _importRule.ImpRuleDefinition.MappedFields)
                        {
                            if (field.ExternalFieldName.StartsWith(EXTENSION_PREFIX))
                            {
                                string extName = "";
                                string extFieldName = "";
                                string[] fieldParts = field.ExternalFieldName.Split(new char[] { '.' });
                                // Names with fewer than three parts set no value. Parts beyond the
                                // third are ignored, so EXT.abc.f.g matches field f.
                                if (fieldParts.Length >= 3)
                                {
                                    extName = fieldParts[1];
                                    extFieldName = fieldParts[2];
                                    // string.Compare without options is case-sensitive, so "ABC"
                                    // and "abc" do not match.
                                    if (string.Compare(extName, obj.student._extension_data._table_extension.name) == 0)
                                    {
                                        foreach (PowerSchoolExtensionField extData in obj.student._extension_data._table_extension._field)
                                        {
                                            if (string.Compare(extFieldName, extData.name) == 0)
                                            {
                                                // If several extension fields share the name, the
                                                // last one in the list wins.
                                                row[field.ExternalFieldName] = extData.value;
                                                MqEventLog.LogInformation("Setting field " + field.ExternalFieldName + " to " + extData.value + " for student " + studentID, MqEventLog.EventLogLevel.InfoSublevel1);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Maps the category to the PowerSchool types-to-import setting: Student needs the
        /// "Students" choice, and Base or Staff needs the "Staff" choice. Any other category, a
        /// null setting or an exception (logged) returns false, and Import then logs that it is
        /// skipping that group.
        /// </summary>
        private bool ShouldImport(UserAccount.CategoryEnum type)
        {
            bool should = false;
            try
            {
                // The setting is read again on every call; nothing is cached in this class.
                MultiChoiceValues types = _session.Settings.GetRecord(ConfigurationItem.RecordIDs.ImportRule).GetFieldValueMC(ConfigurationItem.DtsFields.TypesToImport_PowerSchool);
                if (types != null)
                {
                    if (type == UserAccount.CategoryEnum.Student)
                    {
                        if (types.Values.Contains("Students"))
                        {
                            should = true;
                        }
                    }
                    else if (type == UserAccount.CategoryEnum.Base || type == UserAccount.CategoryEnum.Staff)
                    {
                        if (types.Values.Contains("Staff"))
                        {
                            should = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return should;
        }

        /// <summary>
        /// One client serves the instance's run, built on the first call, with the rule's service URL
        /// as the base address for the relative ws/v1 paths, a JSON Accept header and a bearer token.
        /// TryAddWithoutValidation adds the Authorization header without the typed header checks.
        /// </summary>
        private HttpClient GetHttpClient()
        {
            if (_client != null)
            {
                return _client;
            }
            HttpClient client = new HttpClient();
            client.BaseAddress = new Uri(_importRule.ImpRuleDefinition.ServiceURL);
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", string.Format("Bearer {0}", _authToken));
            return _client = client;
        }

        /// <summary>
        /// Returns an empty string for a null location, otherwise the full name resolved at
        /// District level; ImportStaff uses it as the staff Location default.
        /// </summary>
        public static string GetSchoolFullName(VNLocation schoolLoc)
        {
            string fullSchoolName = "";
            if (schoolLoc != null)
            {
                fullSchoolName = schoolLoc.ResolveFullName((int)VNLocation.LevelEnum.District);
            }
            return fullSchoolName;
        }
    }
}
