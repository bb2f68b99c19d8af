/*
 * Imports user-account records from a DataTable into the users project, matching each row to an
 * existing account or creating a new one. Import builds the list of match criteria once from a
 * configuration setting and the rule's default field values once (cached until Reset), then runs
 * ImportUser on each row wrapped in a MappedDataRow. ImportUser fills a UserAccountBase through
 * SetUserData. It then looks for an existing account by the external ID for the rule's import
 * source, and failing that by the configured field combinations. It updates or creates the account
 * according to the rule's add/sync flags, counting results on ImpRuleDefinition and collecting the
 * groups of matched accounts in ProcessedItems for a later UpdateGroups call. Each row's
 * exceptions are caught and logged inside ImportUser, so a failing row does not stop the rows
 * after it.
 */
using MqCenCore;
using MqHRITActionExec;
using MqRulesNET;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using CyneZo;

namespace RecordImporter

{
    public partial class UserImportRule : IRecordImporter
    {
        private const int SortMin = 5000;
        /// <summary>
        /// Shared by every method: supplies the mapped fields, default values, unique fields,
        /// import source, add/sync flags and logger, and receives the added, synchronized, error
        /// and processed counters and the ProcessedItems group map.
        /// </summary>
        public MqCenCore.ImportRule ImpRuleDefinition { get; set; }
        /// <summary>
        /// Handed to ImportToDataTableConverter in SyncPage when a page of source items is turned
        /// into DataTable rows.
        /// </summary>
        public IImportRecordConverter CustomConverter { get; set; }
        /// <summary>
        /// When true, ImportUser drops a row whose resolved e-mail is empty before any account
        /// lookup is made; the constructor sets it to false.
        /// </summary>
        public bool SkipIfNoEmail { get; set; }

        MqCensusSessionCore _session;

        /// <summary>
        /// Each inner list is one match criterion whose fields are ANDed together in
        /// UserExistsButNotLinked; the lists are tried in the order the setting gives them until
        /// one finds an account. It is filled only while empty, so it is built once per instance.
        /// </summary>
        List<List<CyneZo.Field>> _fieldIDsTocompare;

        /// <summary>
        /// Built on the first GetDefaultValues call and reused by later Import calls; Reset sets it
        /// back to null so the next Import rebuilds it from the rule.
        /// </summary>
        FieldValueCollection _defValues;

        /// <summary>
        /// The users project is fetched once here; if it comes back null, Import does nothing for
        /// every call on this instance.
        /// </summary>
        public UserImportRule(MqCenCore.MqCensusSessionCore session, MqCenCore.ImportRule impRuleDefinition)
        {
            ImpRuleDefinition = impRuleDefinition;
            _session = session;
            _fieldIDsTocompare = new List<List<Field>>();
            _projectUsers = session.Projects.GetUsersProject();
            SkipIfNoEmail = false;
        }

        /// <summary>
        /// Only the default-value cache is cleared; the match criteria in _fieldIDsTocompare stay
        /// as they were built.
        /// </summary>
        public void Reset()
        {
            _defValues = null;
        }

        /// <summary>
        /// Every row of records is mapped through the rule's MappedFields and imported one by one
        /// with the same defaults and extra groups. An exception from criteria or default setup is
        /// logged here and ends the call, while failures of single rows are absorbed inside
        /// ImportUser.
        /// </summary>
        public void Import(DataTable records, string[] addToGroups)
        {
            try
            {
                if (_projectUsers != null)
                {
                    _session.Projects.Get(VNProject.ProjTemplate.Users);

                    // After the first call this returns at once, because the criteria list is no
                    // longer empty.
                    GetFieldIDsToCompareUsers(_projectUsers);

                    var defValues = GetDefaultValues(_projectUsers);
                    foreach (DataRow record in records.Rows)
                    {
                        var mappedRecord = new MappedDataRow(ImpRuleDefinition.MappedFields, record);
                        ImportUser(mappedRecord, defValues, addToGroups);
                    }
                }
            }
            catch (Exception e) { MqEventLog.LogError(e); }
        }

        /// <summary>
        /// Combines the extra groups passed to Import with the row's Category and Groups fields
        /// through MergeGroups.
        /// </summary>
        private List<string> GetGroupsForUser(MappedDataRow userRecord, string[] addToGroups)
        {
            var category = userRecord.Get(UserAccount.DtsFields.Category);
            var groupsFieldValue = userRecord.Get(UserAccount.DtsFields.Groups);

            var theGroups = MergeGroups(addToGroups, category, groupsFieldValue);

            return theGroups;
        }

        /// <summary>
        /// Builds an ordered list without duplicates: the passed groups first, then the group
        /// derived from the category, then each semicolon-separated entry of the groups field.
        /// Comparison is exact and case-sensitive, e.g. arrGroups ["A"], groups "A;B" gives
        /// ["A","B"], while "a" would be added beside "A". Split keeps empty pieces, so "A;;B" adds
        /// one empty entry.
        /// </summary>
        private List<string> MergeGroups(string[] arrGroups, string category, string groups)
        {
            var actualGroups = new List<string>();
            try
            {
                if (arrGroups != null && arrGroups.Length > 0)
                {
                    foreach (var grp in arrGroups)
                    {
                        if (!actualGroups.Exists(x => x == grp))
                            actualGroups.Add(grp);
                    }
                }

                if (!string.IsNullOrEmpty(category))
                {
                    // The category is turned into a group name by UserGroup.GetFromCategory, and
                    // an empty result adds nothing.
                    var categoryGroup = MqCenCore.UserGroup.GetFromCategory(category);
                    if (!string.IsNullOrEmpty(categoryGroup) && !actualGroups.Exists(x => x == categoryGroup))
                        actualGroups.Add(categoryGroup);
                }

                if (!string.IsNullOrEmpty(groups))
                {
                    foreach (var grp in groups.Split(';'))
                    {
                        if (!actualGroups.Exists(x => x == grp))
                        {
                            MqEventLog.LogInformation("Will add this user to the groups [" + grp + "] ");
                            actualGroups.Add(grp);

                        }
                    }
                }
            }
            catch (Exception e) { MqEventLog.LogError(e); }

            // If an exception occurs, the groups gathered up to that point are still returned.
            return actualGroups;
        }

        /// <summary>
        /// Builds a FieldValueCollection from the rule's default values only when no cached one
        /// exists. Defaults whose field ID is not found in the project are logged as warnings and
        /// skipped, and fields with an empty default are not added.
        /// </summary>
        private FieldValueCollection GetDefaultValues(VNProject project)
        {
            try
            {
                if (_defValues == null)
                {
                    _defValues = new FieldValueCollection(project);
                    foreach (ImportDefaultValueField df in ImpRuleDefinition.DefaultValues)
                    {
                        MqEventLog.LogInformation("Adding default value for Field =" + df.FieldID);
                        Field f = project.Fields.GetField(df.FieldID);
                        if (f != null)
                        {
                            if (!string.IsNullOrEmpty(df.DefaultValue))
                                _defValues.Add(f, df.DefaultValue, "");
                        }
                        else
                        {
                            MqEventLog.LogWarning("The Field " + df.FieldID + " is null");
                        }

                    }
                }
            }
            catch (Exception e) { MqEventLog.LogError(e); }

            return _defValues;
        }

        /// <summary>
        /// Searches tblUser for an account matching one of the configured criteria and returns its
        /// nID, or 0 when none matches or an error occurs. For each criterion only fields with a
        /// non-empty value in the row go into the WHERE clause, so a criterion [First_Name,
        /// Last_Name] with row values "Ann" and "" becomes WHERE First_Name = 'Ann'; a criterion
        /// whose values are all empty is skipped.
        /// </summary>
        private int UserExistsButNotLinked(MappedDataRow mappedRow)
        {
            int ret = 0;

            try
            {
                var sbQry = new StringBuilder();
                sbQry.Append("SELECT nID FROM tblUser WHERE ");

                var sbWhere = new StringBuilder();

                // The builder is cleared at the top of each criterion, so each query carries only
                // the fields of one criterion.
                foreach (List<Field> fromDefinitions in _fieldIDsTocompare)
                {
                    sbWhere.Clear();
                    bool emailMatch = false;
                    string emailVal = "";
                    foreach (Field aFieldDef in fromDefinitions)
                    {
                        var val = mappedRow.Get(aFieldDef);
                        if (!string.IsNullOrEmpty(val))
                        {
                            if (sbWhere.Length > 0)
                                sbWhere.Append(" AND ");

                            sbWhere.Append(aFieldDef.Name + " = " + MqUtilsNET.VNString.SurroundSingleQuote(val));
                        }
                        // The e-mail fallback is armed only when the criterion consists of the
                        // Email_1 field alone.
                        if (aFieldDef.ID == UserAccount.DtsFields.Email_1.ID && fromDefinitions.Count == 1)
                        {
                            emailMatch = true;
                            emailVal = val;
                        }
                        else
                            emailMatch = false;
                    }

                    if (sbWhere.Length > 0)
                    {
                        // The scalar result goes through IfNullL, and any value above zero is
                        // taken as the matching account ID.
                        var userID = MqUtilsNET.MqCenUtils.IfNullL(_projectUsers.DataStore(VNDataStore.DataStoreType.Users).ExecuteScalar(sbQry.ToString() + sbWhere.ToString()));
                        if (userID > 0)
                        {
                            ret = userID;
                            //We found an account.
                            break;
                        }
                        else if (emailMatch && !string.IsNullOrEmpty(emailVal) && ImpRuleDefinition.Organization != null && ImpRuleDefinition.Organization.ID > 0)
                        {
                            // When the direct query finds nothing for an e-mail-only criterion,
                            // and the rule has an organization with a positive ID, accounts whose
                            // logon matches the address in that organization are checked as well.
                            userID = MatchEmailOtherDomains(emailVal, ImpRuleDefinition.Organization.ID);
                            if (userID > 0)
                            {
                                ret = userID;
                                //We found an account.
                                break;
                            }
                        }
                    }
                }

                // Only the WHERE text of the last criterion tried is logged, together with the
                // final ID (0 when nothing matched).
                MqEventLog.LogInformation("Match for user account with query: " + sbWhere.ToString() + "? user id:" + ret);

            }
            catch (Exception e) { MqEventLog.LogError(e); }

            return ret;

        }

        /// <summary>
        /// Returns the ID of the first account that FirstWithAnyLogonInOrganization finds for the
        /// address within the organization, or 0 for empty input, a non-positive organization, no
        /// match or an exception.
        /// </summary>
        private int MatchEmailOtherDomains(string emailValue, int orgID)
        {
            int ret = 0;

            try
            {
                if (!string.IsNullOrEmpty(emailValue) && orgID > 0)
                {
                    
                    var ua = _projectUsers.Session.UserAccounts.FirstWithAnyLogonInOrganization(emailValue, orgID);
                    if (ua != null)
                    {
                        ret = ua.ID;
                    }
                }
            }
            catch (Exception e) { MqEventLog.LogError(e); }

            return ret;
        }
        /// <summary>
        /// Parses the match setting as semicolon-separated criteria, each made of comma-separated
        /// items, and resolves each item as a macro to a field ID. For example "X,Y;Z" gives the
        /// criteria [X,Y] and [Z]. Items that resolve to empty or to an unknown field are dropped,
        /// and a criterion left with no fields is not stored.
        /// </summary>
        private void GetFieldIDsToCompareUsers(VNProject usersProject)
        {
            try
            {
                // The Count check makes this run only while no criteria are stored; if parsing
                // throws before any criterion is added, the next Import tries again.
                if (usersProject != null && _fieldIDsTocompare.Count == 0)
                {
                    var macroHelper = new MqFieldMacroHelper(usersProject, 0);

                    var config = new ConfigurationItemManager(usersProject.Session);
                    var actualValues = config.GetSettingValue(ConfigurationItemManager.Setting.CensusUserImportMatch);
                    var hr = new MqHRITActionExec.MqMacroHelper();

                    var theVal = string.Empty;
                    foreach (string s in actualValues.Split(';'))
                    {
                        var fromDef = new List<Field>();
                        if (s.Contains(','))
                        {
                            foreach (string p in s.Split(','))
                            {
                                theVal = macroHelper.ResolveMacro(p);
                                MqEventLog.LogInformation("GetFieldIDsTocompareUsers:Resolve Macro " + p + "=" + theVal);
                                if (!string.IsNullOrEmpty(theVal))
                                {
                                    Field fld = usersProject.Fields.GetField(MqUtilsNET.MqCenUtils.IfNullL(theVal));
                                    if (fld != null)
                                        fromDef.Add(fld);
                                }
                            }
                        }
                        else
                        {
                            theVal = macroHelper.ResolveMacro(s);
                            MqEventLog.LogInformation("GetFieldIDsTocompareUsers:Resolve Macro " + s + "=" + theVal);
                            if (!string.IsNullOrEmpty(theVal))
                            {
                                Field fld = usersProject.Fields.GetField(MqUtilsNET.MqCenUtils.IfNullL(theVal));
                                if (fld != null)
                                    fromDef.Add(fld);
                            }
                        }

                        if (fromDef.Count > 0)
                        {
                            _fieldIDsTocompare.Add(fromDef);
                        }
                    }
                }
            }
            catch ( Exception e) { MqEventLog.LogError("GetFieldIDsTocompareUsers: " + e); }
        }

        /// <summary>
        /// Only brackets an import run on the rule by calling InitializeImport(false) and then
        /// FinalizeImport with the Total notify action; no records are read or imported here.
        /// </summary>
        public void Sync<T>(string[] addToGroups)
        {
            ImpRuleDefinition.InitializeImport(false);
            ImpRuleDefinition.FinalizeImport(Enumerations.CompleteNotifyAction.Total);
        }
        /// <summary>
        /// SyncPage method will import one page of users per the settings of the import rule. i.e only sync fields, default values, etc.
        /// </summary>
        /// <param name="usersToSync">The users of the page to import.</param>
        /// <param name="addToGroups">Groups every imported user is added to.</param>
        public void SyncPage<T>(IList<T> usersToSync, string[] addToGroups)
        {
            try
            {
                if (usersToSync != null && usersToSync.Count > 0)
                {
                    MqEventLog.LogInformation( $"Synchronizing {usersToSync.Count} user accounts.");
                    // The converter builds the DataTable from the page items according to the
                    // rule, using CustomConverter for the conversion.
                    var converter = new ImportToDataTableConverter(CustomConverter);
                    DataTable records = converter.Convert(usersToSync, ImpRuleDefinition);

                    Import(records, addToGroups);

                    MqEventLog.LogInformation($"Finished synchronizing {usersToSync.Count} user accounts of one page.");
                    // TotalProcessed grows by the page size after Import returns, whether or not
                    // each row imported successfully; an empty or null page changes nothing.
                    ImpRuleDefinition.TotalProcessed += usersToSync.Count;
                }
            }
            catch (Exception e) { MqEventLog.LogError(e); }
        }

        /// <summary>
        /// Drives one row: fills a new account object from the row, applies the e-mail filter,
        /// finds a match, sets authentication when needed, then updates or creates. A null row is
        /// ignored, and any exception, including the one SetUserData rethrows, is logged so the
        /// next row still runs.
        /// </summary>
        void ImportUser(MqCenCore.MappedDataRow userRecord, MqCenCore.FieldValueCollection defaultValues, string[] addToGroups)
        {
            try
            {
                if (userRecord != null)
                {
                    MqCenCore.UserAccountBase userToImport = new UserAccountBase();
                    SetUserData(userToImport, userRecord, defaultValues, addToGroups);

                    // The logged external ID is the one for the rule's import source, as chosen by
                    // GetExternalIDToLog.
                    ImpRuleDefinition.Logger.LogInformation("Looking for an existing user with External ID (tUID):" + GetExternalIDToLog(userToImport));
                    var userNameToLog = GetUserFullNameToLog(userToImport);
                    var userEmail = GetUserEmailToLog(userToImport);

                    if (SkipIfNoEmail && string.IsNullOrEmpty(userEmail))
                    {
                        ImpRuleDefinition.Logger.LogInformation("Not importing user " + userNameToLog + " because it has no e-mail address", MqEventLog.EventLogLevel.Critical);
                        return;
                    }

                    var existingUser = FindExistingAccountMatch(userToImport, userRecord);
                    var toLog = userNameToLog + ", Email: " + userEmail + ", Username: "+userToImport.UserName;

                    ImpRuleDefinition.Logger.LogInformation("Importing User: " + toLog);

                    // Authentication is set only for a new account or for a matched account whose
                    // generic ExternalID is empty; this check reads ExternalID whatever the import
                    // source is.
                    bool doUpdateAuth = false;
                    if (existingUser == null)
                        doUpdateAuth = true;
                    else if (string.IsNullOrEmpty(existingUser.ExternalID))
                        doUpdateAuth = true;

                    // A non-positive ImportAuthType leaves authentication unchanged; otherwise the
                    // account also gets Can_Log_In set to 1.
                    if (doUpdateAuth && ImpRuleDefinition.ImportAuthType > 0)
                    {
                        userToImport.Authentication = ImpRuleDefinition.ImportAuthType;

                        userToImport.AdditionalData.Add(UserAccount.DtsFields.Authentication, ImpRuleDefinition.ImportAuthType);
                        userToImport.AdditionalData.Add(UserAccount.DtsFields.Can_Log_In, 1);
                    }

                    if (existingUser != null)
                    {
                        UpdateUser(existingUser, userToImport);
                        // Groups of matched accounts are appended to ProcessedItems under the
                        // account ID, so an account matched by several rows gathers all their
                        // groups, repeats included. This happens even when UpdateUser skips or
                        // fails, and newly created accounts are never recorded here.
                        foreach ( string group in userToImport.Groups)
                        {
                            //assigning groups from source to existing user
                            if (!ImpRuleDefinition.ProcessedItems.ContainsKey(existingUser.ID))
                            {
                                ImpRuleDefinition.ProcessedItems.Add(existingUser.ID, new List<string>());
                                ImpRuleDefinition.ProcessedItems[existingUser.ID].Add(group);
                            }
                            else
                            {
                                ImpRuleDefinition.ProcessedItems[existingUser.ID].Add(group);
                            }
                            MqEventLog.LogInformation("ProcessedItems Added:" + existingUser.ID + " Group:" + group);
                        }
                    }

                    else
                    {
                        CreateUser(userToImport);
                    }
                }
            }
            catch (Exception e) { MqEventLog.LogError(e); }
        }

        /// <summary>
        /// Looks up the account by the external ID of the rule's import source, and when that fails
        /// falls back to the configured field criteria. Returns null when neither finds an account,
        /// or when an error occurs.
        /// </summary>
        private MqCenCore.UserAccount FindExistingAccountMatch(MqCenCore.UserAccountBase userToImport, MappedDataRow userRecord )
        {
            MqCenCore.UserAccount existingUser = null;

            try
            {
                //First we need to find out if we need to try and find match using power school unique ID 
                //or PowerSched external id
                switch (ImpRuleDefinition.ImportSource)
                {
                    case Enumerations.ImportSource.PowerSchool:
                        existingUser = _session.UserAccounts.FirstWithExternalID_PowerSchool(userToImport.ExternalID_PowerSchool);
                        break;
                    case Enumerations.ImportSource.Excel:
                        existingUser = _session.UserAccounts.FirstWithExternalID_Excel(userToImport.ExternalID_Excel);
                        break;
                    default:
                        existingUser = _session.UserAccounts.FirstWithExternalID(userToImport.ExternalID);
                        break;
                }


                if (existingUser == null)
                {
                    //We could not locate the user but maybe he exists in the system and its not linked.
                    var userFound = UserExistsButNotLinked(userRecord);
                    if (userFound > 0)
                    {
                        // A field-criteria match is dropped if the account already holds an
                        // external ID for the current source, so that account is treated as linked
                        // to another source record and a new one is created instead. For the
                        // default source no such check is made.
                        existingUser = _session.UserAccounts.Get(userFound);
                        if (existingUser != null)
                        {
                            switch (ImpRuleDefinition.ImportSource)
                            {
                                case Enumerations.ImportSource.PowerSchool:
                                    if (!string.IsNullOrEmpty(existingUser.ExternalIDPowerSchool))
                                        existingUser = null;
                                    break;
                                case Enumerations.ImportSource.Excel:
                                    if (!string.IsNullOrEmpty(existingUser.ExternalIDExcel))
                                        existingUser = null;
                                    break;
                            }
                        }
                    }

                }
            }
            catch (Exception e) { MqEventLog.LogError(e); }

            return existingUser;

        }

        /// <summary>
        /// Order matters here: external ID, a fresh field collection, username, groups, mapped
        /// values, defaults, category, then the OnlySyncFields filter. The import date and time are
        /// added after the filter, so they are kept even when they are not in that list.
        /// </summary>
        private void SetUserData(MqCenCore.UserAccountBase userToImport, MqCenCore.MappedDataRow userRecord, MqCenCore.FieldValueCollection defaultValues, string[] addToGroups)
        {
            try
            {
                SetExternalIDForImport(userToImport, userRecord);

                // A new collection from the users project replaces any earlier AdditionalData, so
                // every field value added below goes into this one collection.
                userToImport.AdditionalData = _projectUsers.FieldValuesToSave();

                //Username field is one of the few fields that resides directly in tblUser.
                var userName = userRecord.Get(UserAccount.DtsFields.UserName);
                if (!string.IsNullOrEmpty(userName))
                {
                    userToImport.UserName = userName;
                    userToImport.AdditionalData.Add(UserAccount.DtsFields.UserName, userToImport.UserName);
                }

                //groups is member of UserAccountBase, which userAccount inherits but it needs to be handled specially
                var theGroups = GetGroupsForUser(userRecord,addToGroups);
                // The groups are copied as an array onto the account before the category step,
                // which reads them when the row has no category.
                if (theGroups != null)
                {
                    userToImport.Groups = theGroups.ToArray();
                }



                userToImport.AdditionalData.Load(userRecord.VNDataRow, ImpRuleDefinition.MappedFields);
                // Default values are added after the mapped row values.
                userToImport.AdditionalData.Add(defaultValues.List);

                SetCategory(userToImport, userRecord);


                if (ImpRuleDefinition.OnlySyncFields != null)
                {
                    // When OnlySyncFields is set, every field value added above that is not in the
                    // list is removed, including username, category and authentication values.
                    userToImport.AdditionalData.RemoveAllExcept(ImpRuleDefinition.OnlySyncFields);
                }


                // Both the date and the time fields receive the same current local DateTime.
                userToImport.AdditionalData.Add(MqCenCore.UserAccount.DtsFields.Last_Imported_Date, System.DateTime.Now);
                userToImport.AdditionalData.Add(MqCenCore.UserAccount.DtsFields.Last_Imported_Time, System.DateTime.Now);
            }
            // Rethrown so that ImportUser skips a user that could not be filled completely.
            catch ( Exception e) { MqEventLog.LogError(e); throw; }
        }

        /// <summary>
        /// An explicit category in the row wins; otherwise one is derived from the account's groups
        /// and written back into the row. An empty result leaves the category field out of the
        /// saved values.
        /// </summary>
        private void SetCategory(MqCenCore.UserAccountBase userToImport, MqCenCore.MappedDataRow userRecord)
        {
            var category = userRecord.Get(UserAccount.DtsFields.Category);

            if (string.IsNullOrEmpty(category))
            {
                category = MqCenCore.UserGroup.GetCategoryFromGroups(userToImport.Groups);
                if (!string.IsNullOrEmpty(category))
                {
                    //We set this again to ensure we use the category value CE maps according to CE's taxonomy of groups and categotries
                    userRecord.Set(UserAccount.DtsFields.Category, category);
                    MqEventLog.LogInformation("Based on the groups, will add this user to the category [" + category + "] ");
                }
            }
            else
            {
                MqEventLog.LogInformation("Will add this user to the category [" + category + "] which was explicitly defined. ");
            }

            if (!string.IsNullOrEmpty(category))
            {
                userToImport.AdditionalData.Add(UserAccount.DtsFields.Category, category);
            }
        }

        /// <summary>
        /// Sets only the external ID property that belongs to the rule's import source. It takes
        /// the mapped source ID field and falls back to the value of the rule's UniqueFields in the
        /// row when that field is empty.
        /// </summary>
        private void SetExternalIDForImport(MqCenCore.UserAccountBase userToImport, MqCenCore.MappedDataRow userRecord)
        {
            var uniqueFieldsValue = userRecord.VNDataRow.Get(ImpRuleDefinition.UniqueFields);

                switch (ImpRuleDefinition.ImportSource)
                {
                    case Enumerations.ImportSource.PowerSchool:
                        userToImport.ExternalID_PowerSchool = userRecord.Get(UserAccount.DtsFields.ExternalID_PowerSchool);
                        if (string.IsNullOrEmpty(userToImport.ExternalID_PowerSchool))
                        {
                            userToImport.ExternalID_PowerSchool = uniqueFieldsValue;
                        }
                        break;
                    case Enumerations.ImportSource.Excel:
                        userToImport.ExternalID_Excel = userRecord.Get(UserAccount.DtsFields.ExternalID_Excel);
                        if (string.IsNullOrEmpty(userToImport.ExternalID_Excel))
                        {
                            userToImport.ExternalID_Excel = uniqueFieldsValue;
                        }
                        break;
                    default:
                        userToImport.ExternalID = userRecord.Get(UserAccount.DtsFields.ExternalID);
                        if (string.IsNullOrEmpty(userToImport.ExternalID))
                        {
                            userToImport.ExternalID = uniqueFieldsValue;
                        }
                        break;
                }

        }

        /// <summary>
        /// Skips any change when the rule is ImportNewOnly. On success it adds the imported groups
        /// to the account and counts a synchronization; on failure it counts an error and logs the
        /// update result's message at Critical level before the closing LogInformation call.
        /// </summary>
        private void UpdateUser(MqCenCore.UserAccount userToUpdate, MqCenCore.UserAccountBase updateWithThisInfo)
        {
            var logMessage = "";
            if (ImpRuleDefinition.ImportNewItemsAndSync != Enumerations.ImportAddSyncFlags.ImportNewOnly)
            {
                UpdatableDtsRecord.UpdateResults updateResult;
                if (_session.UserAccounts.AccountManager.UpdateUser(userToUpdate, updateWithThisInfo.AdditionalData, out updateResult))
                {
                    logMessage = "User [" + GetUserNameToLog(updateWithThisInfo) + "] synchronized with external ID: " + GetExternalIDToLog(updateWithThisInfo);
                    userToUpdate.AddToGroups(updateWithThisInfo.Groups);
                    ImpRuleDefinition.TotalSynchronized += 1;
                }
                else
                {
                    ImpRuleDefinition.TotalErrors += 1;
                    logMessage += " => Failed to update:" + GetUserNameToLog(updateWithThisInfo) + " (External ID: " + GetExternalIDToLog(updateWithThisInfo) + "). " + updateResult.Message;
                    ImpRuleDefinition.Logger.LogInformation(logMessage, MqEventLog.EventLogLevel.Critical);
                    logMessage = "";
                }
            }
            else
            {
                logMessage = "Skipping updating user:" + GetUserNameToLog(updateWithThisInfo) + " because the rule does not allow updating new items.";
            }

            ImpRuleDefinition.Logger.LogInformation(logMessage);
        }

        /// <summary>
        /// Creates the account unless the rule is SyncOnly; a non-null result counts as added, and
        /// a null result counts an error and logs the create result's message at Critical level.
        /// </summary>
        private void CreateUser(MqCenCore.UserAccountBase userToImport)
        {
            var logMessage = "";
            if (ImpRuleDefinition.ImportNewItemsAndSync != Enumerations.ImportAddSyncFlags.SyncOnly)
            {
                UpdatableDtsRecord.UpdateResults updateResult;
                if (_session.UserAccounts.AccountManager.CreateUser(userToImport, out updateResult) != null)
                {
                    ImpRuleDefinition.TotalAdded += 1;
                    logMessage = "User [" + GetUserNameToLog(userToImport) + "] added with external ID: " + GetExternalIDToLog(userToImport);
                }
                else
                {
                    ImpRuleDefinition.TotalErrors += 1;
                    logMessage += " => Failed to add:" + GetUserNameToLog(userToImport) + " (External ID: " + GetExternalIDToLog(userToImport) + "). " + updateResult.Message;
                    ImpRuleDefinition.Logger.LogInformation(logMessage, MqEventLog.EventLogLevel.Critical);
                    logMessage = "";
                }
            }
            else
            {
                logMessage = "Skipping adding user:" + GetUserNameToLog(userToImport) + " because the rule does not allow adding new items.";
            }

            ImpRuleDefinition.Logger.LogInformation(logMessage);

        }

        /// <summary>
        /// Picks the external ID property that matches the rule's import source, the same choice
        /// SetExternalIDForImport and FindExistingAccountMatch make.
        /// </summary>
        private string GetExternalIDToLog(MqCenCore.UserAccountBase userToImport)
        {
            var ret = "";
            switch (ImpRuleDefinition.ImportSource)
            {
                case Enumerations.ImportSource.PowerSchool:
                    ret = userToImport.ExternalID_PowerSchool;
                    break;
                case Enumerations.ImportSource.Excel:
                    ret = userToImport.ExternalID_Excel;
                    break;
                default:
                    ret = userToImport.ExternalID;
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Prefers the username, falling back to the full name built by GetUserFullNameToLog.
        /// </summary>
        private string GetUserNameToLog(MqCenCore.UserAccountBase userToImport)
        {
            var ret = "";

            if (!string.IsNullOrEmpty(userToImport.UserName))
            {
                ret = userToImport.UserName;
            }
            else
            {
                ret = GetUserFullNameToLog(userToImport);
            }

            return ret;
        }


        /// <summary>
        /// Uses the FirstName and LastName properties when either is set, e.g. "Ann" and null give
        /// "Ann ". Otherwise it reads both name fields from AdditionalData and returns an empty
        /// string unless both are present.
        /// </summary>
        private string GetUserFullNameToLog(MqCenCore.UserAccountBase userToImport)
        {
            var ret = "";
            if (!string.IsNullOrEmpty(userToImport.FirstName) || !string.IsNullOrEmpty(userToImport.LastName))
            {
                ret = userToImport.FirstName + " " + userToImport.LastName;
            }
            else
            {
                var olFirstName = userToImport.AdditionalData.Get(MqCenCore.UserAccount.DtsFields.First_Name);
                var olLastName = userToImport.AdditionalData.Get(MqCenCore.UserAccount.DtsFields.Last_Name);
                if (olFirstName != null && olLastName != null )
                {
                    ret = olFirstName.ValueS + " " + olLastName.ValueS;
                }
                   
            }

            return ret;
        }

        /// <summary>
        /// Uses the Email property first, then the Email_1 field value from AdditionalData, and
        /// otherwise returns an empty string.
        /// </summary>
        private string GetUserEmailToLog(MqCenCore.UserAccountBase userToImport)
        {
            var ret = "";
            if (!string.IsNullOrEmpty(userToImport.Email))
            {
                ret = userToImport.Email;
            }
            else
            {
                var olEmail = userToImport.AdditionalData.Get(MqCenCore.UserAccount.DtsFields.Email_1);
                if (olEmail != null)
                {
                    ret = olEmail.ValueS;
                }
          
            }

            return ret;
        }

        /// <summary>
        /// Replaces each listed account's groups by syncing it with the collected list, one account
        /// at a time; an error for one account is logged inside SyncGroupsFromUser and the loop
        /// goes on.
        /// </summary>
        public void UpdateGroups(Dictionary<int, List<string>> processedItems)
        {
            try
            {
                MqEventLog.LogInformation("Starting to Sync Groups.");
                if (processedItems.Count > 0)
                {
                    foreach (KeyValuePair<int, List<string>> kvp in processedItems)

                    {
                        MqEventLog.LogInformation("User id:" + kvp.Key + " has " + kvp.Value.Count + " Groups");
                        SyncGroupsFromUser(kvp.Key, kvp.Value);
                    }
                }
            }
            catch (Exception e) { MqEventLog.LogError(e); }
        }
        /// <summary>
        /// Runs the group sync only when the rule enables UpdateGroupsFromSource and at least one
        /// account was recorded in ProcessedItems during the import.
        /// </summary>
        public void UpdateGroups(ImportRule ruleDefinition)
        {
            try
            {
                if (ruleDefinition != null)
                {
                    MqEventLog.LogInformationDebug("Value for UpdateGroupsFromSource" + ruleDefinition.UpdateGroupsFromSource.ToString() + "Value for ProcessedItems:" + ruleDefinition.ProcessedItems.Count);
                    if (ruleDefinition.UpdateGroupsFromSource && ruleDefinition.ProcessedItems.Count > 0)
                    {
                        UpdateGroups(ruleDefinition.ProcessedItems);
                    }
                }
            }
            catch (Exception e) { MqEventLog.LogError(e); }
        }

        /// <summary>
        /// Loads the account by ID through the rule's session and hands the list to
        /// SyncGroupsWithList; exceptions are logged so the remaining accounts are still processed.
        /// </summary>
        private void SyncGroupsFromUser(int userId, List<string> groupListToSync)
        {
            try
            {
                var user = new UserAccount(ImpRuleDefinition.Session, userId);
                user.SyncGroupsWithList(groupListToSync);           
            }
            catch (Exception e) { MqEventLog.LogError(e); }
        }
    }
}
