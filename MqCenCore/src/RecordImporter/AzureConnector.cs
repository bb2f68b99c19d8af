/*
 * Connects one import rule to Microsoft Graph with a client secret credential and reads directory
 * devices, Intune managed devices and groups. The constructor builds the GraphServiceClient
 * through GetGraphClient, and the request methods then use that cached client, so if creation
 * fails the field stays null and each later call fails inside its own catch. Each request starts
 * an async Graph call, blocks on it with Connector.WaitForTask, and reads Result only when the
 * task ran to completion; otherwise it logs and returns null. The request methods return a single
 * page, while LogAllGroups follows next-page links itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Graph;
using MqCenCore;
using MqUtilsNET;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using static MqUtilsNET.MqEventLog;
using System.Data;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http.Headers;
using System.Net.Http;
using CyneZo;
using System.Security.Principal;
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Azure.Identity;
using Azure.Core;
using System.Runtime.CompilerServices;

namespace RecordImporter
{
  public class AzureConnector
  {

    public static readonly int Max_Waiting = 7200000; // = 2 hours.

    /// <summary>
    /// Stored before the client is built, so GetGraphClient can rebuild a client from it without
    /// creating a new credential.
    /// </summary>
    private ClientSecretCredential _credential;

    private GraphServiceClient _graphSvcClient;

    /// <summary>
    /// Set only by GetIntuneRequest when its request throws; the other methods only log their
    /// errors, and nothing in this class clears it.
    /// </summary>
    public Exception Exception;

    /// <summary>
    /// Supplies tenant, client ID, secret, schedule and logger for every call; fixed at
    /// construction.
    /// </summary>
    private readonly ImportRule _rule;

    // Constructors
    public AzureConnector(ImportRule rule)
    {
      _rule = rule;

      // The field is always null in a new instance, so the client is always built here.
      if (_graphSvcClient == null)
      {
        _graphSvcClient = GetGraphClient();
      }

      MqEventLog.LogInformation("Connector Created with import rule:" + rule.ID);
    }

    /// <summary>
    /// Returns the first page of directory devices, or null when the call throws, does not complete
    /// within the wait limit, or yields no page. The logged count is the size of that page only.
    /// </summary>
    public Microsoft.Graph.IGraphServiceDevicesCollectionPage GetDevicesRequest()
    {
      IGraphServiceDevicesCollectionPage devicesRequest = null;
      try
      {
        Task<IGraphServiceDevicesCollectionPage> devicesTask = _graphSvcClient.Devices.Request().GetAsync();
        // WaitForTask returns without throwing on timeout or fault, so the Status check below
        // decides whether Result may be read.
        Connector.WaitForTask(devicesTask);
        if (devicesTask.Status == (TaskStatus.RanToCompletion))
        {
          _rule.Logger.LogInformation("Azure/Entra devices #:" + devicesTask.Result.Count);
          IGraphServiceDevicesCollectionPage result = devicesTask.Result;
          if (result != null)
          {
            devicesRequest = result;
          }
        }
      }
      catch (Exception ex)
      {
        MqEventLog.LogError(ex, EventLogLevel.Debug);
      }
      return devicesRequest;
    }

    /// <summary>Gets the Microsoft Graph service client.</summary>
    /// <returns>The Microsoft Graph service client.</returns>
    public Microsoft.Graph.GraphServiceClient GetGraphClient(bool debug = false)
    {
      // The client is built once; later calls return the cached instance and ignore the debug
      // flag.
      if (_graphSvcClient == null)
      {
        try
        {
          if (_credential == null)
          {
            // Connect to Azure with the Client Secret Credentials
            MqEventLog.LogInformation("Starting with the Tennant:" + _rule.TenantID + " clientID:" + _rule.ClientID);
            ClientSecretCredential clientSecretCredential = null;
            
            TokenCredentialOptions options = MicrosoftCloud.CredentialOptions();
            clientSecretCredential = new ClientSecretCredential(_rule.TenantID, _rule.ClientID, _rule.SecretKey, options);
            MqEventLog.LogInformation("Client Secret Created token credentials, public Cloud", EventLogLevel.Medium);

            if (clientSecretCredential != null)
            {
              // The .default scope asks for every application permission already granted to the
              // app registration, which is how client-credential flows request access.
              string[] scopes = new[] { "https://graph.microsoft.com/.default" };
              _credential = clientSecretCredential;
              MqEventLog.LogInformation("client Secret Created");
              _graphSvcClient = new GraphServiceClient(clientSecretCredential, scopes);
              // With debug set, a permission-grant request is made and its result logged as a
              // warning; if that throws, the catch logs it but the client assigned above is still
              // returned.
              if (debug)
              {
                Task<IUserOauth2PermissionGrantsCollectionWithReferencesPage> task = _graphSvcClient.Me.Oauth2PermissionGrants.Request().GetAsync();
                Connector.WaitForTask(task);
                MqEventLog.LogWarning(task.Result.ToString());
              }
              _rule.Logger.LogInformation("GraphServiceClient was created. Interval in minutes: " + _rule.ScheduledTask.IntervalInMinutes + "\nLastRun: " + _rule.ScheduledTask.LastRun + "\nGroups to synchronize: " + _rule.MappedGroups.List.Count + "\nImport Rule: " + _rule.ID + "\nNow checking if we have access to Azure...");
            }
            else
            {
              _rule.Logger.LogInformation("Couldnt establish a Connection with Azure.");
              MqEventLog.LogError("Couldnt establish a Connection with Azure.");
            }
          }
          else
          {
            _graphSvcClient = new GraphServiceClient(_credential);
          }
        }
        catch (Exception ex)
        {
          // Failures go to both the rule's log and the event log, and the method then returns
          // whatever the field holds, possibly null.
          _rule.Logger.LogInformation(ex.ToString());
          MqEventLog.LogError(ex, EventLogLevel.Debug);
        }
      }

      return _graphSvcClient;
    }

    /// <summary>
    /// Looks up groups whose display name equals the mapped group's external name and returns the
    /// first page of matches, or null on failure or timeout.
    /// </summary>
    internal IGraphServiceGroupsCollectionPage GetGroupRequest(UserImportRule userImportRule, MappedEntity mappedUserGroup)
    {
      IGraphServiceGroupsCollectionPage groupsRequest = null;
      try
      {
        // Single quotes are doubled to escape them inside the OData string literal, so Bob's Team
        // becomes displayName eq 'Bob''s Team'; a null external name filters on the empty string.
        Task<IGraphServiceGroupsCollectionPage> groupsTask = _graphSvcClient.Groups
    .Request()
    .Filter("displayName eq '" + (mappedUserGroup.ExternalName ?? "").Replace("'", "''") + "'")
    .GetAsync();

        Connector.WaitForTask(groupsTask);
        if (groupsTask.Status == (TaskStatus.RanToCompletion))
        {
          userImportRule.ImpRuleDefinition.Logger.LogInformation("Azure/Entra devices #:" + groupsTask.Result.Count);
          IGraphServiceGroupsCollectionPage result = groupsTask.Result;
          if (result != null)
          {
            groupsRequest = result;
          }
        }
      }
      catch (Exception ex)
      {
        _rule.Logger.LogInformation(ex.ToString());
        MqEventLog.LogError(ex, EventLogLevel.Debug);
      }
      return groupsRequest;
    }

    // Logs all groups and their member count

    public void LogAllGroups(ImportRule rule)
    {
      try
      {
        // Reset from each group's first member page, so after the loop it holds the count for the
        // last group processed.
        int userCount = 0;
        Microsoft.Graph.GraphServiceClient graphClient = null;
        // Passing true triggers the permission-grant debug call only if the client has not been
        // built yet.
        graphClient = GetGraphClient(true);
        try
        {
          Task<IGraphServiceGroupsCollectionPage> groupsTask = graphClient.Groups.Request().GetAsync();
          Connector.WaitForTask(groupsTask);
          if (groupsTask.Status == TaskStatus.RanToCompletion)
          {
            IGraphServiceGroupsCollectionPage groupsPage = groupsTask.Result;
            // The loop ends when a page has no next-page link or fetching the next page does not
            // complete.
            while (groupsPage != null)
            {
              if (groupsPage.Count > 0)
              {
                foreach (var group in groupsPage)
                {
                  rule.Logger.LogInformation("Starting getting Users from group " + group.DisplayName + " at: " + DateTime.Now);
                  Task<IGroupMembersCollectionWithReferencesPage> taskMembers = null;
                  taskMembers = graphClient.Groups[group.Id].Members.Request().GetAsync();
                  Connector.WaitForTask(taskMembers);
                  if (taskMembers.Status == TaskStatus.RanToCompletion)
                  {
                    var groupMembersPage = taskMembers.Result;

                    userCount = groupMembersPage.Count;

                    // Further member pages are fetched only when the first page holds exactly 100
                    // members; for example 100 then 37 gives 137, while a first page of 99 is
                    // counted as 99 without following any link.
                    if (groupMembersPage.Count == 100)
                    {
                      // If a next-page fetch does not complete, the count stops at the pages read.
                      while (groupMembersPage.NextPageRequest != null)
                      {
                        Task<IGroupMembersCollectionWithReferencesPage> taskPageRequest = groupMembersPage.NextPageRequest.GetAsync();
                        Connector.WaitForTask(taskPageRequest);
                        if (taskPageRequest.Status == TaskStatus.RanToCompletion)
                        {
                          groupMembersPage = taskPageRequest.Result;
                          userCount += groupMembersPage.Count;
                        }
                        else
                        {
                          break;
                        }
                      }
                    }
                    rule.Logger.LogInformation("'" + group.DisplayName + "' has: " + userCount + " users to import from group: '", EventLogLevel.Debug);
                  }
                  else
                  {
                    rule.Logger.LogInformation("MSGraphImporter.GetUsers: Timeout exceeded getting Users from group " + group.DisplayName, EventLogLevel.Debug);
                  }
                }
              }
              if (groupsPage.NextPageRequest == null)
              {
                groupsPage = null;
              }
              else
              {
                Task<IGraphServiceGroupsCollectionPage> taskNext = groupsPage.NextPageRequest.GetAsync();
                Connector.WaitForTask(taskNext);
                if (taskNext.Status == TaskStatus.RanToCompletion)
                {
                  groupsPage = taskNext.Result;
                }
                else
                {
                  groupsPage = null;
                }
              }
            }
          }
        }
        catch (Exception ex)
        {
          _rule.Logger.LogInformation(ex.ToString());
          MqEventLog.LogError(ex, EventLogLevel.Low);
        }
        rule.Logger.LogInformation("All groups found (" + userCount + "):\n", EventLogLevel.Debug);
      }
      catch (Exception exx)
      {
        _rule.Logger.LogInformation(exx.ToString());
        MqEventLog.LogError(exx);
      }
    }

    /// <summary>
    /// Returns the first page of Intune managed devices, requested at up to 100 per page, or null
    /// on failure; unlike the other requests it also stores the exception in the public field.
    /// </summary>
    internal IDeviceManagementManagedDevicesCollectionPage GetIntuneRequest()
    {
      IDeviceManagementManagedDevicesCollectionPage devicesRequest = null;
      try
      {
        Task<IDeviceManagementManagedDevicesCollectionPage> devicesTask = _graphSvcClient.DeviceManagement.ManagedDevices.Request().Top(100).GetAsync();
        Connector.WaitForTask(devicesTask);
        if (devicesTask.Status == (TaskStatus.RanToCompletion))
        {
          _rule.Logger.LogInformation("Intune devices #:" + devicesTask.Result.Count);
          IDeviceManagementManagedDevicesCollectionPage result = devicesTask.Result;
          if (result != null)
          {
            devicesRequest = result;
          }
        }
      }
      catch (Exception ex)
      {
        _rule.Logger.LogInformation(ex.ToString());
        MqEventLog.LogError(ex, EventLogLevel.Debug);
        Exception = ex;
      }
      return devicesRequest;
    }

  }
}
