/*
 * Imports Google Workspace users through the Directory API Users.List call and hands them to
 * UserImportRule. Sync checks that user sync is enabled, builds one UserImportRule with a Google
 * converter and registers the default organization. It then runs two passes that share one
 * progress object: users under each mapped external OU, then members of each mapped external
 * group. Both passes go through SyncUsersFromListRequest, which pages 100 users at a time into
 * UserImportRule.SyncPage; the group pass issues one email-filtered request per member. The log is
 * committed between OUs, groups and pages, and each step logs and swallows its own exceptions.
 */
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;

namespace RecordImporter
{
    public partial class GoogleUserImporter
    {
        private MqCensusSessionCore _session;
        private DirectoryService _directoryService;
        private ImportRule _importRule;
        /// <summary>
        /// The log number is written into the parameters and passed to every CommitLog call in this
        /// class, so all of this importer's entries go to the same log.
        /// </summary>
        public const int LOG_NUMBER = 1;

        public GoogleUserImporter(DirectoryService directoryService, MqCensusSessionCore session, ImportRule importRule)
        {
            this._directoryService = directoryService;
            this._session = session;
            this._importRule = importRule;
            this._usersProject = this._session.OpenProject(VNProject.ProjTemplate.EnrolUser);
        }

        /// <summary>
        /// The OU pass runs before the group pass, and both reuse the same rule, converter and
        /// progress counters. A user found both in an OU and in a group is therefore synced once in
        /// each pass.
        /// </summary>
        public void Sync(ImportProcessParameters parameters)
        {
            try
            {
                MqEventLog.LogInformation("Getting users for integrationID ID:" + this._importRule.ID, MqEventLog.EventLogLevel.DebugDetail);
                if(_importRule != null && _importRule.SyncUsers)
                {
                    var userImpRule = new UserImportRule(_session, this._importRule);
                    userImpRule.CustomConverter = new GoogleUserDataConverter(_session, _importRule, _directoryService);
                    // Default values are registered on the import rule before any page is synced,
                    // so the organization applies to every imported user.
                    AddDefaultValues();
                    ProgressOfItemsProcessed progress = new ProgressOfItemsProcessed();
                    parameters.LogNumber = GoogleUserImporter.LOG_NUMBER;

                    SyncUsersFromOUsAndChildren(userImpRule, progress, parameters);
                    SyncUsersFromGroups(userImpRule, progress, parameters);
                }
                else
                    MqEventLog.LogInformation("Disabled in the configuration item. Skiped synchronizing users for the integration:" + this._importRule.ID, MqEventLog.EventLogLevel.Minimal);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Commits the log after each OU so its results are recorded even if a later OU fails.
        /// Returns without doing anything when no OUs are mapped.
        /// </summary>
        private void SyncUsersFromOUsAndChildren(UserImportRule userImpRule, ProgressOfItemsProcessed progress, ImportProcessParameters parameters)
        {
            try
            {
                IEnumerable<string> ous = this._importRule.MappedGroups.GetExternalOUs();
                if (ous != null)
                {
                    foreach (string ou in ous)
                    {
                        this._importRule.Logger.LogInformation(DateTime.Now + ": Synchronizing all users from the OU and children OUs: " + ou, MqEventLog.EventLogLevel.Minimal);
                        SyncUsersFromOUAndChildren(userImpRule, ou, progress, parameters);
                        this._importRule.CommitLog(GoogleUserImporter.LOG_NUMBER, null);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Passes a limit of 0, which SyncUsersList_OnePage treats as no limit, so every page under
        /// the OU is synced.
        /// </summary>
        private void SyncUsersFromOUAndChildren(UserImportRule userImpRule, string ou, ProgressOfItemsProcessed progress, ImportProcessParameters parameters)
        {
            try
            {
                UsersResource.ListRequest request = GetUsersRequest(ou, parameters, UsersResource.ListRequest.ProjectionEnum.Full);
                SyncUsersFromListRequest(userImpRule, request, 0, progress);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private void SyncUsersFromGroups(UserImportRule userImpRule, ProgressOfItemsProcessed progress, ImportProcessParameters parameters)
        {
            try
            {
                IEnumerable<string> groups = this._importRule.MappedGroups.GetExternalGroups();
                if (groups != null)
                {
                    foreach (string group in groups)
                    {
                        this._importRule.Logger.LogInformation("Starting to import users from group: " + group, MqEventLog.EventLogLevel.DebugDetail);
                        SyncUsersFromGroup(userImpRule, group, progress, parameters);
                        this._importRule.CommitLog(GoogleUserImporter.LOG_NUMBER, null);
                    }
                }
                this._importRule.Logger.LogInformation(DateTime.Now + ": Finished importing users from Google groups.", MqEventLog.EventLogLevel.Minimal);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Dedupes emails only within this one group; a user who belongs to two mapped groups is
        /// synced once for each group. Every distinct email triggers its own Users.List request.
        /// </summary>
        private void SyncUsersFromGroup(UserImportRule userImpRule, string group, ProgressOfItemsProcessed progress, ImportProcessParameters parameters)
        {
            try
            {
                GoogleGroup gGroup = new GoogleGroup(group, _directoryService, _importRule);
                List<string> syncedEmails = new List<string>();
                var allUsers = gGroup.GetAllMemberUsers();
                if(allUsers != null)
                {
                    foreach(var gUser in allUsers) {
                        if (!syncedEmails.Contains(gUser))
                        {
                            SyncOneUser(userImpRule, gUser, progress, parameters);
                            syncedEmails.Add(gUser);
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
        /// Synchronize a user.
        /// </summary>
        /// <param name="userImpRule">User synchronization rule.</param>
        /// <param name="userEmail">User email of the user to synchronize.</param>
        /// <param name="progress">Progress of items processed.</param>
        /// <param name="parameters">Parameters for import processing.</param>
        public void SyncOneUser(UserImportRule userImpRule, string userEmail, ProgressOfItemsProcessed progress, ImportProcessParameters parameters)
        {
            // parameters.ImportItemOnly is swapped for this email only while the request is built,
            // so GetUsersRequest adds an email filter. The previous value is restored afterwards
            // so the shared parameters are unchanged for later calls. An empty OU means no
            // orgUnitPath clause is added.
            try {

                if(_importRule != null && _importRule.SyncUsers)
                {
                    MqEventLog.LogInformation("Getting user " + userEmail + " from the integrationID ID:" + this._importRule.ID, MqEventLog.EventLogLevel.DebugDetail);
                    string importItemOnly = parameters.ImportItemOnly;
                    parameters.ImportItemOnly = userEmail;

                    UsersResource.ListRequest request = GetUsersRequest("", parameters, UsersResource.ListRequest.ProjectionEnum.Full);
                    SyncUsersFromListRequest(userImpRule, request, 0, progress);

                    parameters.ImportItemOnly = importItemOnly;
                }
                else
                    MqEventLog.LogInformation("Disabled in the configuration item. Skiped synchronizing users for the integration:" + this._importRule.ID, MqEventLog.EventLogLevel.Minimal);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Runs the first request and then follows NextPageToken, reusing the same request object
        /// with each new token. It stops when a page reports a limit reached, when there is no next
        /// token, or when a response is null.
        /// </summary>
        private void SyncUsersFromListRequest(UserImportRule userImpRule, UsersResource.ListRequest request, int maxToProcess, ProgressOfItemsProcessed progress) {
            try { 
                bool doNotTryAgain = false;
                Users users = GoogleConnector.ExecuteRequest<Users>(request, _importRule, out doNotTryAgain);
                while (users != null)
                {
                    IList<User> listGUser = users.UsersValue;
                    // Set to match the MaxResults of 100 used in GetUsersRequest.
                    progress.PageSize = 100;

                    if (!SyncUsersList_OnePage(userImpRule, listGUser, maxToProcess, progress))
                        break;

                    if (!string.IsNullOrEmpty(users.NextPageToken))
                    {
                        this._importRule.Logger.LogInformation(DateTime.Now + ": Finish synchronizing page " + progress.CurrentPage + ". There are more users to sync.", MqEventLog.EventLogLevel.Minimal);
                        request.PageToken = users.NextPageToken;
                        users = GoogleConnector.ExecuteRequest<Users>(request, _importRule, out doNotTryAgain);
                    }
                    else
                    {
                        this._importRule.Logger.LogInformation(DateTime.Now + ": Finish synchronizing page " + progress.CurrentPage + ". No more users", MqEventLog.EventLogLevel.Minimal);
                        users = null;
                        break;
                    }
                    // Reached only when another page follows, since the last-page branch breaks
                    // first.
                    this._importRule.CommitLog(GoogleUserImporter.LOG_NUMBER, null);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Returns false only when the positive limit has been reached. A null list still returns
        /// true, so paging continues. TotalProcessed is read from the import rule, so the limit
        /// counts everything processed so far, not just this call. For example, with a limit of 150
        /// and pages of 100, the check fails after page 1 (100) and succeeds after page 2 (200),
        /// stopping the import.
        /// </summary>
        private bool SyncUsersList_OnePage(UserImportRule userImpRule, IList<User> usersList, int maxToProcess, ProgressOfItemsProcessed progress)
        {
            bool ret = true;
            try
            {   
                if (usersList != null)
                {
                    // The log is committed before the page is synced, so entries from the previous
                    // page are saved before this page's work starts.
                    this._importRule.CommitLog(GoogleUserImporter.LOG_NUMBER, null);
                    userImpRule.SyncPage<User>(usersList, null);
                    progress.CurrentPage++;
                    progress.TotalProcessed = this._importRule.TotalProcessed;
                    if (this._importRule.TotalProcessed >= maxToProcess && maxToProcess > 0)
                    {
                        this._importRule.Logger.LogInformation("Exiting the import because there's a limit of " + maxToProcess, MqEventLog.EventLogLevel.Minimal);
                        ret = false;
                    }
                }
                else
                    MqEventLog.LogInformation("No users list to sync.", MqEventLog.EventLogLevel.DebugDetail);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return ret;
        }

        /// <summary>
        /// Syncs a user object already fetched, as a one-item page. It builds a fresh rule and
        /// converter for each call and does not check SyncUsers. It returns true only when SyncPage
        /// completes without throwing.
        /// </summary>
        public bool SyncOneUser(User gUser)
        {
            bool ret = false;
            try
            {   
                UserImportRule userImpRule = new UserImportRule(_session, this._importRule);
                userImpRule.CustomConverter = new GoogleUserDataConverter(_session, _importRule, _directoryService);
                IList<User> listGUser = new List<User>();
                listGUser.Add(gUser);
                userImpRule.SyncPage<User>(listGUser, null);        
                ret = true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return ret;
        }

        /// <summary>
        /// Registers the rule's organization ID as the default for the Organization field; nothing
        /// is added when no organization is set.
        /// </summary>
        public void AddDefaultValues()
        {
            if (_importRule.Organization != null)
            {
                _importRule.AddDefaultValue(UserAccount.DtsFields.Organization, _importRule.Organization.ID.ToString());
                MqEventLog.LogInformation("The default Organization for the import " + _importRule.ID + " is:" + _importRule.Organization.ID, MqEventLog.EventLogLevel.DebugDetail);
            }
        }

        /// <summary>
        /// Get the Users.List request object.
        /// </summary>
        /// <param name="forOrgUnit">The OU to search the users from, for the request.</param>
        /// <param name="parameters">An instance of ImportProcessParameters with the caller's changes applied to the ImportRule's ones.</param>
        /// <returns>The Users.List request.</returns>
        private UsersResource.ListRequest GetUsersRequest(string forOrgUnit, ImportProcessParameters parameters, UsersResource.ListRequest.ProjectionEnum projection = UsersResource.ListRequest.ProjectionEnum.Full)
        {
            UsersResource.ListRequest request = null;
            string desiredQuery = "";
            string msg = DateTime.Now + ": Querying users from the Google tenant:" +  _importRule.TenantID;

            try
            {
                request = _directoryService.Users.List();                
                request.ViewType = UsersResource.ListRequest.ViewTypeEnum.AdminView;
                request.Customer = _importRule.TenantID;
                request.MaxResults = 100;
                // Results are ordered by email, with 100 users per page.
                request.OrderBy = UsersResource.ListRequest.OrderByEnum.Email;
                request.Projection = projection;

                desiredQuery = _importRule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.Filter);
                if (!string.IsNullOrEmpty(desiredQuery))
                    desiredQuery += " ";

                desiredQuery += "isArchived=false";

                if (!string.IsNullOrWhiteSpace(forOrgUnit))
                {
                    // A trailing slash is removed so that a path such as "/Sales/" is sent as
                    // '/Sales'; the root "/" stays '/'.
                    forOrgUnit = forOrgUnit.TrimEnd('/').PadLeft(1, '/');
                    desiredQuery += " orgUnitPath=" + VNString.SurroundSingleQuote(forOrgUnit);
                }

                if (!string.IsNullOrEmpty(parameters.ImportItemOnly))
                {
                    // The email is appended without quotes, unlike the OU path.
                    desiredQuery += " email=" + parameters.ImportItemOnly;
                }

                request.Query = desiredQuery;

                msg += ", With the query for Google: '" + desiredQuery + "'  (Times are UTC). Other filters might be applied after on the BRAVOVIO side.";
                _importRule.Logger.LogInformation(msg, MqEventLog.EventLogLevel.Minimal);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return request;
        }
    }
}
