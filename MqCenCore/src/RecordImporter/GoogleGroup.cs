/*
 * Collects the email addresses of the users in a Google Workspace group through the Admin
 * Directory API, expanding nested groups. GetAllMemberUsers first resolves the group name to an ID
 * with GetID, then pages through the member list 100 entries at a time with
 * GetMemberUsers_OnePage. That method writes the next page token back into the request object the
 * caller keeps reusing. A member of type GROUP is expanded by a new instance that shares this
 * instance's set of visited IDs, so a group already in the set is not expanded again. Errors are
 * logged and swallowed, so callers get whatever was gathered before a failure.
 */
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;


namespace RecordImporter
{
    public class GoogleGroup
    {
        /// <summary>
        /// Compared with each member's Type to decide whether the entry is a nested group to expand
        /// rather than a user whose email is taken.
        /// </summary>
        private const string MEMBER_TYPE_GROUP = "GROUP";        
        private const string MEMBER_TYPE_USER = "MEMBER";
        private DirectoryService _gdirectorySvc;
        private MqCenCore.ImportRule _importRule;
        private string _groupName;
        /// <summary>
        /// Holds the group IDs already listed. Sub-groups get this same set object through the
        /// object initializer, so one set covers the whole tree of nested groups and a cycle of
        /// groups containing each other ends instead of recursing forever.
        /// </summary>
        private HashSet<string> _visitedGroupIDs = new HashSet<string>();

        public GoogleGroup(string groupName, DirectoryService gdirectorySvc, ImportRule importRule)
        {
            _gdirectorySvc = gdirectorySvc;
            _importRule = importRule;
            _groupName = groupName;
        }

        /// <summary>
        /// Returns the emails found on the page that the request's current token points at, with
        /// nested groups expanded in full across all of their pages. On return, request.PageToken
        /// holds the next token, or null after the last page, which is how GetAllMemberUsers knows
        /// whether to continue.
        /// </summary>
        private List<string> GetMemberUsers_OnePage(MembersResource.ListRequest request)
        {
            List<string> oneListOfUsers = new List<string>();
            string msg = DateTime.Now + ": ";
            if (!string.IsNullOrEmpty(request.PageToken))
                msg += " ... now getting the next page of users from the group " + _groupName + " (page token " + request.PageToken + ")";
            else
                msg += "Querying the users in group " + _groupName + " -tenant:" + _importRule.TenantID;

            try
            {
                _importRule.Logger.LogInformation(msg, MqEventLog.EventLogLevel.Minimal);
                bool doNotTryAgain = false;
                Members members = GoogleConnector.ExecuteRequest<Members>(request, _importRule, out doNotTryAgain);
                // A null response or an empty member list adds nothing and leaves PageToken
                // unchanged; the caller then stops because the returned list is empty.
                if (members != null)
                {
                    var membersList = members.MembersValue;
                    if (membersList != null && membersList.Count > 0)
                    {
                        foreach (var user in membersList)
                        {
                            if (user.Type == MEMBER_TYPE_GROUP)
                            {
                                // A nested group is expanded by building a new GoogleGroup from
                                // its ID. GetID then searches by name with that ID, finds nothing
                                // and falls back to using the ID itself. The groups already
                                // visited are shared, so a group met again is not expanded again.
                                _importRule.Logger.LogInformation("\nOne member is a group: " + user.Id + ", so we'll get the members inside...", MqEventLog.EventLogLevel.Minimal);
                                GoogleGroup subGroup = new GoogleGroup(user.Id, _gdirectorySvc, _importRule) { _visitedGroupIDs = _visitedGroupIDs };
                                // Add returns false when the ID is already present, so a nested
                                // group listed twice, or one that contains an ancestor, is
                                // skipped.
                                if (_visitedGroupIDs.Add(user.Id))
                                    oneListOfUsers.AddRange(subGroup.GetAllMemberUsers());
                            }
                            else
                                oneListOfUsers.Add(user.Email);
                        }
                        // Advancing the token here, inside the shared request object, is what lets
                        // the caller's loop reach the next page without building a new request.
                        request.PageToken = members.NextPageToken;
                    }
                }
                _importRule.Logger.LogInformation("Member Users: " + VNString.JSON_Serialize(oneListOfUsers), MqEventLog.EventLogLevel.Minimal);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return oneListOfUsers;
        }

        /// <summary>
        /// Looks up the group by its display name in the rule's tenant and returns the first
        /// match's ID. If the lookup fails, is marked not to be retried, finds nothing or throws,
        /// the name itself is returned unchanged, so a caller that already passes an ID still gets
        /// a usable value.
        /// </summary>
        public string GetID()
        {
            string id = _groupName;
            try
            {
                if (!string.IsNullOrEmpty(_groupName))
                {
                    GroupsResource.ListRequest request = _gdirectorySvc.Groups.List();
                    request.Customer = _importRule.TenantID;
                    // The name is wrapped in single quotes so a name containing spaces is sent as
                    // one value, for example name='Sales Team'.
                    request.Query = "name=" + VNString.SurroundSingleQuote(_groupName);
                    bool doNotTryAgain = false;
                    Groups groups = GoogleConnector.ExecuteRequest<Groups>(request, _importRule, out doNotTryAgain);
                    if (!doNotTryAgain)
                    {
                        if (groups != null && groups.GroupsValue != null && groups.GroupsValue.Count > 0)
                        {
                            id = groups.GroupsValue[0].Id;
                            _importRule.Logger.LogInformation("Found " + id + " as the ID of group " + _groupName, MqEventLog.EventLogLevel.DebugDetail);
                        }
                        else
                        {
                            _importRule.Logger.LogInformation("Did not find the specified Google group: " + _groupName, MqEventLog.EventLogLevel.Minimal);
                            MqEventLog.LogError("Did not find the specified Google group: " + _groupName, MqEventLog.EventLogLevel.Minimal);
                            // Each unresolved name lists every group in the tenant into the log.
                            // This includes the nested groups constructed from raw IDs.
                            LogAllGroups(_gdirectorySvc, _importRule);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return id;
        }

        /// <summary>
        /// Accumulates member emails page by page until a page yields no emails or there is no next
        /// token. For example, 250 plain user members give pages of 100, 100 and 50; after the
        /// third page the token is null and the loop breaks. Duplicates are not removed here.
        /// </summary>
        public List<string> GetAllMemberUsers()
        {
            List<string> allListOfUsers = new List<string>();
            try
            {
                var groupID = GetID();
                if (string.IsNullOrEmpty(groupID))
                    groupID = _groupName;
                // The top group's ID is marked as visited before any member is read, so a nested
                // group that lists this group again is not expanded.
                _visitedGroupIDs.Add(groupID);

                MembersResource.ListRequest request = _gdirectorySvc.Members.List(groupID);
                // Page size counts member entries, not resulting emails, so one entry that is a
                // nested group can add many emails to a page's result.
                request.MaxResults = 100;
                var oneListOfUsers = GetMemberUsers_OnePage(request);
                while (request != null && oneListOfUsers != null && oneListOfUsers.Count > 0)
                {
                    allListOfUsers.AddRange(oneListOfUsers);
                    if (!string.IsNullOrEmpty(request.PageToken))
                    {
                        _importRule.Logger.LogInformation(DateTime.Now + ": querying the next page for users in the Google group name: " + _groupName, MqEventLog.EventLogLevel.Minimal);
                        oneListOfUsers = GetMemberUsers_OnePage(request);
                    }
                    else
                    {
                        _importRule.Logger.LogInformation(DateTime.Now + ": no next page to get for users in the Google group name: " + _groupName, MqEventLog.EventLogLevel.Minimal);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return allListOfUsers;
        }

        /// <summary>
        /// Pages through every group of the rule's tenant and writes a single log entry with one
        /// "name; Email: ...; ID: ..." line per group and the total count. It stops when a page is
        /// empty or carries no next token.
        /// </summary>
        public static void LogAllGroups(DirectoryService gdirectorySvc, ImportRule importRule)
        {
            string allGroupNames = "";
            int groupCount = 0;
            try
            {
                GroupsResource.ListRequest request = gdirectorySvc.Groups.List();
                request.Customer = importRule.TenantID;
                bool doNotTryAgain = false;
                var groups = GoogleConnector.ExecuteRequest<Groups>(request, importRule, out doNotTryAgain);
                while (groups != null && groups.GroupsValue != null && groups.GroupsValue.Count > 0)
                {
                    foreach (var group in groups.GroupsValue)
                    {
                        allGroupNames += group.Name + "; Email: " + group.Email + "; ID: " + group.Id + "\n";
                        groupCount++;
                    }
                    // The token is stored on the request before the next call, so the same request
                    // object fetches each following page.
                    request.PageToken = groups.NextPageToken;
                    if (!string.IsNullOrEmpty(request.PageToken))
                        groups = GoogleConnector.ExecuteRequest<Groups>(request, importRule, out doNotTryAgain);
                    else
                        groups = null;
                }
                importRule.Logger.LogInformation("All groups found (" + groupCount + "):\n" + allGroupNames, MqEventLog.EventLogLevel.Minimal);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
