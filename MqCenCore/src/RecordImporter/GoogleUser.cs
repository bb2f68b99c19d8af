/*
 * Works out which mapped groups a Google user belongs to. GetVZGroups joins groups mapped from the
 * user's Google group memberships with groups mapped from the user's OU through the rule's
 * MappedGroups, and GetGoogleGroups fetches the membership names from the Directory API.
 */
using System;
using System.Collections.Generic;
using MqUtilsNET;

using GoogleConstants = Google.Apis.Admin.Directory.directory_v1;
using GoogleData = Google.Apis.Admin.Directory.directory_v1.Data;
using GaccountLib = Google.Apis.Admin.Directory.directory_v1.Data;
using Logger = MqUtilsNET.MqEventLog;

namespace RecordImporter
{
    internal class GoogleUser
    {
        public string GetVZGroups(string userOU, string userGoogleID, MqCenCore.ImportRule rule, string googleDomain, GoogleConstants.DirectoryService directorySvc)
        {
            string result = "";
            try
            {
                // With an empty OU or user ID nothing is looked up and the empty string is
                // returned; an exception returns whatever was built so far.
                if (!string.IsNullOrEmpty(userOU) && !string.IsNullOrEmpty(userGoogleID))
                {
                    // Google groups are fetched only when some mapped external groups are not OUs;
                    // an external part "A" and an OU part "B" give "A;B", and an empty external
                    // part gives just "B".
                    if (!rule.MappedGroups.AllExternalGroupsAreOUs() )
                    {
                        result = rule.MappedGroups.GetGroupsListFromExtGroups(GetGoogleGroups(userGoogleID, googleDomain, directorySvc));
                    }
                    if(result != "")
                    {
                        result += ";";
                    }
                    result += rule.MappedGroups.GetGroupsListFromOU(userOU);
                    Logger.LogInformation("User " + userGoogleID + " should be mapped to the VZ groups [" + result + "] ", MqUtilsNET.MqEventLog.EventLogLevel.ALL);
                }
            }
            catch (Exception ex) 
            {
                Logger.LogError(ex);
            }
            return result;
        }

        public List<string> GetGoogleGroups(string userGoogleID, string googleDomain, GoogleConstants.DirectoryService directorySvc)
        {
            // Returns null when Google reports no groups or the call fails; the collected log text
            // is written either way.
            List<string> result = null;
            string log = "Groups of user: " + userGoogleID;
            try
            {
                GoogleConstants.GroupsResource.ListRequest request = directorySvc.Groups.List();
                request.Domain = googleDomain;
                request.UserKey = userGoogleID;
                var googleGroups = request.Execute().GroupsValue;
                if (googleGroups != null)
                {
                    result = new List<string>();
                    foreach (var g in googleGroups)
                    {
                        result.Add(g.Name);
                        log += "\n" + g.Name;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex);
            }
            Logger.LogInformation(log, MqUtilsNET.MqEventLog.EventLogLevel.ALL);
            return result;
        }
    }
}
