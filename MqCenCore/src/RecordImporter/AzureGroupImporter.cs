/*
 * Imports the members of one Microsoft Graph group into user records by paging through the group's
 * member list. Before the first page is synced, an AzureUserDataConverter built for the group is
 * installed as the user rule's custom converter. Every page of that group is therefore converted
 * with the organization and OU defaults worked out for the group. Each page is logged member by
 * member and handed to the rule's SyncPage together with the single internal group name. Paging
 * stops on an empty page, when no next page exists, when the next request does not complete, or
 * when AfterPageImport declines.
 */
using Microsoft.Graph;
using MqCenCore;
using MqUtilsNET;
using System.Collections.Generic;
using System.Text;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using static MqUtilsNET.MqEventLog;
using System;

namespace RecordImporter
{
    class AzureGroupImporter
    {
        readonly MqCensusSessionCore _session;
        readonly UserImportRule _importUserRule;
        readonly GraphServiceClient _graphSvcClient;
        readonly AzureConnector _connector;
        public AzureGroupImporter(
            UserImportRule importUserRule,
            MqCensusSessionCore session,
            GraphServiceClient graphServiceClient,
            AzureConnector connector)
        {
            _session = session;
            _importUserRule = importUserRule;
            _graphSvcClient = graphServiceClient;
            _connector = connector;
        }

        /// <summary>
        /// There is no await in this method, so the whole import runs synchronously on the caller's
        /// thread. The returned task is already complete when the caller gets it, and failures
        /// never reach the caller because they are logged and swallowed at the end.
        /// </summary>
        public async Task ImportUsers(Group group, string addToInternalGroup)
        {
            try
            {
                Task<IGroupMembersCollectionWithReferencesPage> task = null;
                _importUserRule.ImpRuleDefinition.Logger.LogInformation("Getting Users from group " + group.DisplayName, EventLogLevel.Program_Errors);
                task = _graphSvcClient.Groups[group.Id].Members.Request().GetAsync(); //Notice don't set maxpagesize here, the server response fail
                // Success is judged by the task's status after the wait. A faulted or cancelled
                // first request is only logged in the else branch and imports nothing.
                Connector.WaitForTask(task);
                if (task.Status == TaskStatus.RanToCompletion)
                {
                    IGroupMembersCollectionWithReferencesPage page = task.Result;
                    this._importUserRule.CustomConverter = new AzureUserDataConverter(_session, _graphSvcClient, this._importUserRule.ImpRuleDefinition, group);
                    while (page != null)
                    {
                        this._importUserRule.ImpRuleDefinition.Logger.LogInformation("There are " + page.Count + " to import from group: '" + group.DisplayName + "'", EventLogLevel.Standard_Events);
                        // An empty page ends the import even when it carries a next-page link.
                        if (page.Count <= 0)
                        {
                            break;
                        }

                        IList<DirectoryObject> list = page;

                        var text = new StringBuilder();
                        foreach (DirectoryObject data in list)
                        {
                            text.Append(AzureImporter.PrintGraphData(data));
                        }
                        _importUserRule.ImpRuleDefinition.Logger.LogInformation("groups data:" + text.ToString(), EventLogLevel.Program_Errors);
                        _importUserRule.SyncPage(list, new[] { addToInternalGroup });
                        bool next = false;
                        if (page.NextPageRequest != null)
                        {
                            this._importUserRule.ImpRuleDefinition.Logger.LogInformation("There are more users to import from " + group.DisplayName, EventLogLevel.Standard_Events);
                            Task<IGroupMembersCollectionWithReferencesPage> taskNextPage = page.NextPageRequest.GetAsync();
                            Connector.WaitForTask(taskNextPage);
                            // If the next page does not arrive, next stays false and the loop ends
                            // after the current page, which has already been synced.
                            if (taskNextPage.Status == TaskStatus.RanToCompletion)
                            {
                                page = taskNextPage.Result;
                                next = true;
                            }
                        }
                        else
                        {
                            next = false;
                        }
                        // AfterPageImport returns true, so in practice only the availability of a
                        // next page decides whether the loop continues.
                        bool confirm = this.AfterPageImport();
                        if (!next || !confirm)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    MqEventLog.LogError("ImportUsers. UsersTask did not run to completion.");
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Fatal_Errors);
            }
        }
        private bool AfterPageImport()
        {
            return true;
        }

    }
}
