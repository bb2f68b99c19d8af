/*
 * Bridges one import rule and its local asset and user records with the Google Admin Directory
 * API. Each instance holds the import rule, the directory service and the rule's session, and most
 * methods read the tenant ID, filters and logger from that rule. Device and user lists are built
 * with server-side query strings, then paged by feeding each NextPageToken back into the same
 * request. Some loops call Execute directly, while the lookups go through the static
 * ExecuteRequest, which retries rate-limit and server errors with growing waits and raises
 * doNotTryAgain on an expired token so batch loops can stop. Other methods push local OU and field
 * values to Google, reconcile users and OUs, and score how recently each Google integration
 * imported assets, and most catch every exception, log it and return false, null, zero or an empty
 * string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MqCenCore;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using CyneZo;
using Google.Apis.Requests;
using MqUtilsNET;

namespace RecordImporter
{
    public class GoogleConnector
    {
        /// <summary>
        /// Caps retryable failures in ExecuteRequest. With the default 2000 ms start, the n-th
        /// retry sleeps 2000 × n ms. Twenty rate-limit failures in a row therefore sleep 2 + 4 + …
        /// + 40 = 420 seconds in total before the call gives up and returns the default response.
        /// </summary>
        public const int DEFAULT_MAX_RETRIES = 20;
        /// <summary>
        /// In milliseconds, since it is multiplied by the retry count and passed to Thread.Sleep.
        /// </summary>
        public const int DEFAULT_INITIAL_WAIT = 2000;
        public const string DEFAULT_URL_PAGE_TO_AUTHORIZE = "gsuite/SyncWhatever";

        /// <summary>
        /// Supplies the tenant ID, source filters, logger, organization, limits and configuration
        /// record that most methods read. The constructor dereferences it, so it must not be null.
        /// </summary>
        private ImportRule _importRule;
        /// <summary>
        /// The Directory API client from which every request to Google is created. Several methods
        /// check it for null before calling out.
        /// </summary>
        private DirectoryService _directoryService;
        /// <summary>
        /// Read from the import rule once at construction, so it keeps referring to the session the
        /// rule had then, even if the rule's Session is later reassigned.
        /// </summary>
        private MqCensusSessionCore _session;
        /// <summary>
        /// Created on the first read of ActionExecuter and reused afterwards.
        /// </summary>
        private GoogleActionExecuter _gActionExec;

        /// <summary>
        /// Window in whole days used by the health check. An integration whose last run is more
        /// than this many days old is flagged, and imports are counted from this many days before
        /// today at midnight.
        /// </summary>
        public const int MAX_INACTIVITY_DAYS = 5;


        /// <summary>
        /// The session is read from importRule straight away, so a null rule throws here.
        /// directoryService may be null, which counting, the OU update walk, the per-OU device walk
        /// and LoadOrganization check before calling Google.
        /// </summary>
        public GoogleConnector(ImportRule importRule, DirectoryService directoryService)
        {
            _importRule = importRule;
            _directoryService = directoryService;
            _session = _importRule.Session;
        }

        public ImportRule ImportRule
        {
            get { return _importRule; }
        }

        public DirectoryService DirectoryService
        {
            get { return _directoryService; }
        }

        public GoogleActionExecuter ActionExecuter
        {
            get
            {
                // Built lazily with this connector and the shared session, so every later read
                // returns the same executer.
                if (_gActionExec == null) { 
                    _gActionExec = new GoogleActionExecuter(this, _session);
                }

                return _gActionExec;
            }
        }
        
        /// <summary>
        /// Common use cases to get devices from Google, based on CS recommendation for optimization https://developers.google.com/admin-sdk/directory/v1/limits
        /// </summary>
        /// <param name="forOrgUnit">If empty or null all devices are returned</param>
        /// <param name="projection">If the projection is BASIC the time will act on DeviceTimeInHours(ReportTimeUsageInHours) in Faculty and Residents</param>
        /// <returns></returns>
        public ChromeosdevicesResource.ListRequest GetDevicesRequest(string forOrgUnit = "", ChromeosdevicesResource.ListRequest.ProjectionEnum projection = ChromeosdevicesResource.ListRequest.ProjectionEnum.FULL)
        {
            
            // Delegates with a fresh parameters object and child OUs included. The Google query
            // then holds Source_Filter_2 plus whatever clause the new object's initial values
            // select.
            ImportProcessParameters parameters = new ImportProcessParameters();
            return GetDevicesRequest(forOrgUnit, projection, parameters, true);
        }


        /// <summary>
        /// Common use cases to get devices from Google, based on CS recommendation for optimization https://developers.google.com/admin-sdk/directory/v1/limits
        /// </summary>
        /// <param name="forOrgUnit">If empty or null all devices are returned</param>
        /// <param name="projection">If the projection is BASIC the time will act on DeviceTimeInHours(ReportTimeUsageInHours) in Faculty and Residents</param>
        /// <returns></returns>
        public ChromeosdevicesResource.ListRequest GetDevicesRequest(string forOrgUnit, 
                                                                    ChromeosdevicesResource.ListRequest.ProjectionEnum projection, 
                                                                    ImportProcessParameters parameters, bool includeChildrenOUs)
        {
            // Stays null if creating the list request throws, in which case the method returns
            // null.
            ChromeosdevicesResource.ListRequest listReq = null;
            try
            {
                // The pattern carries no offset. Values are converted with ToUniversalTime first,
                // which is why the log says times are UTC: a local 08:00 in a zone eight hours
                // behind UTC is written as 16:00:00.
                string dateFormatString = "yyyy-MM-dd'T'HH:mm:ss";

                // Lists Chrome OS devices for the customer whose ID is the rule's TenantID.
                listReq = _directoryService.Chromeosdevices.List(_importRule.TenantID);
                // One hundred devices per page; callers follow NextPageToken for the rest.
                listReq.MaxResults = 100;

                if (!string.IsNullOrWhiteSpace(forOrgUnit))
                {
                    // Trimming both ends turns "/Students/Grade5/" into "Students/Grade5" and a
                    // lone "/" into an empty string. The second check then leaves OrgUnitPath
                    // unset, so the whole tenant is listed, the same as passing nothing.
                    forOrgUnit = forOrgUnit.Trim('/');
                    if (!string.IsNullOrWhiteSpace(forOrgUnit))
                    {
                        listReq.OrgUnitPath = forOrgUnit;
                        // The child-OU flag is only set when an OU path is set.
                        listReq.IncludeChildOrgunits = includeChildrenOUs;
                    }
                }

                //Because we have Asset Tag in the https://admin.google.com/ac/devices/list?category=chromeos
                listReq.OrderBy = ChromeosdevicesResource.ListRequest.OrderByEnum.SerialNumber;
                // BASIC or FULL as passed in. Counting uses BASIC and the OU update walk uses
                // FULL.
                listReq.Projection = projection;
                listReq.SortOrder = ChromeosdevicesResource.ListRequest.SortOrderEnum.ASCENDING;

                // MaxValue is turned into MinValue on the caller's own object. MinValue then fails
                // the year-1900 test below, so no sync window is added.
                if (parameters.ImportFromTS == DateTime.MaxValue)
                {
                    parameters.ImportFromTS = DateTime.MinValue;
                }

                //filter
                string query = _importRule.Source_Filter_2;

                // Separates the rule's own filter from the clause added next, and each clause also
                // starts with a space. Example: Source_Filter_2 "status:ACTIVE" with
                // ImportItemOnly "SN1" gives "status:ACTIVE   id:SN1".
                if (!string.IsNullOrEmpty(query))
                {
                    query += "  ";
                }

                // At most one clause is added, in this priority: newly registered devices, then a
                // single item, then a sync window. The register clause is an open range starting
                // at ImportFromTS in UTC.
                if (parameters.QueryNewEntitiesOnly)
                {
                    query += " register:" + parameters.ImportFromTS.ToUniversalTime().ToString(dateFormatString) + "..";
                }
                else if (!string.IsNullOrEmpty(parameters.ImportItemOnly))
                {
                    // SyncDevice passes a serial number here, so this narrows the list to that
                    // device.
                    query = query + " id:" + parameters.ImportItemOnly;
                }
                else if (parameters.ImportFromTS > new DateTime(1900, 01, 01))
                {
                    //status:ACTIVE sync:2020-06-01T00:00:00-08:00..
                    //https://developers.google.com/admin-sdk/directory/v1/guides/search-chrome-devices#examples
                    query += " sync:" + parameters.ImportFromTS.ToUniversalTime().ToString(dateFormatString) + "..";

                    // With an end time the range is closed, "sync:FROM..UNTIL"; an ImportUntilTS
                    // of MaxValue leaves it open-ended.
                    if (parameters.ImportUntilTS != DateTime.MaxValue)
                    {
                        query += parameters.ImportUntilTS.ToUniversalTime().ToString(dateFormatString);
                    }
                }

                // An empty query sends no server-side filter, so every device in scope is
                // returned.
                listReq.Query = query;

                // The log text is built from the scope and the filter and has no effect on the
                // request.
                string sMessage = "\n" + System.DateTime.Now + ": Querying devices from Google";

                if (!string.IsNullOrEmpty(forOrgUnit))
                {
                    if (includeChildrenOUs)
                    {
                        sMessage += ", inside the OU:'" + forOrgUnit + "' and all its children OUs,";
                    }
                    else
                    {
                        // For a single OU without children, the timestamped text is replaced by a
                        // short tab-indented line, which is logged at ExtraLog level below.
                        sMessage = "\tOU:'" + forOrgUnit + "' (not including children OUs)"; 
                    }

                }
                else
                {
                    sMessage += " from the root / and all children OUs,";
                }

                if (string.IsNullOrEmpty(query))
                {
                    sMessage += " with NO additional filter/query for Google (all devices)";
                }
                else
                {
                    sMessage += "\t\t[filter: '" + query + "'  (Times are UTC) ]";
                }

                // Single-OU queries without children are logged at ExtraLog. The other cases are
                // logged at Information level, with a note that more filtering may follow locally.
                if (!string.IsNullOrEmpty(forOrgUnit) && !includeChildrenOUs)
                {
                    _importRule.Logger.LogInformation(sMessage, MqEventLog.EventLogLevel.ExtraLog);
                }
                else
                {
                    sMessage += ". Other filters might be applied after on the VIZOR side.";
                    _importRule.Logger.LogInformation(sMessage, MqEventLog.EventLogLevel.Information);
                }

            }
            catch (System.Exception ex)
            {
                // Any failure during setup is logged, and the request as configured so far, or
                // null, is returned.
                MqEventLog.LogError(ex);
            }
            
            return listReq;
        }




        /// <summary>
        /// Common use cases to get devices from Google, based on CS recommendation for optimization https://developers.google.com/admin-sdk/directory/v1/limits
        /// </summary>
        /// <param name="forOrgUnit">If empty or null all devices are returned</param>
        /// <param name="projection">If the projection is BASIC the time will act on DeviceTimeInHours(ReportTimeUsageInHours) in Faculty and Residents</param>
        /// <returns></returns>
        public ChromeosdevicesResource.ListRequest GetAllDevicesRequest(string forOrgUnit, 
                                                                    ChromeosdevicesResource.ListRequest.ProjectionEnum projection, 
                                                                    bool includeChildrenOUs,
                                                                    bool onlyActive)
        {
            // Unlike GetDevicesRequest, this takes no parameters object, so no time, register or
            // single-item clauses are added. Only the rule's Source_Filter_2 and an optional
            // managed-status clause form the query.
            ChromeosdevicesResource.ListRequest listReq = null;
            try
            {
                listReq = _directoryService.Chromeosdevices.List(_importRule.TenantID);
                // Three hundred devices per page, three times the page size of GetDevicesRequest,
                // so full listings need fewer round trips.
                listReq.MaxResults = 300;

                if (!string.IsNullOrWhiteSpace(forOrgUnit))
                {
                    // Same slash trimming as GetDevicesRequest: a path made only of slashes leaves
                    // the request unscoped.
                    forOrgUnit = forOrgUnit.Trim('/');
                    if (!string.IsNullOrWhiteSpace(forOrgUnit))
                    {
                        listReq.OrgUnitPath = forOrgUnit;
                        listReq.IncludeChildOrgunits = includeChildrenOUs;
                    }
                }

                //Because we have Asset Tag in the https://admin.google.com/ac/devices/list?category=chromeos
                listReq.OrderBy = ChromeosdevicesResource.ListRequest.OrderByEnum.SerialNumber;
                listReq.Projection = projection;
                listReq.SortOrder = ChromeosdevicesResource.ListRequest.SortOrderEnum.ASCENDING;

                //filter
                string query = _importRule.Source_Filter_2;

                // With onlyActive and a Source_Filter_2 of "X", the query becomes "X
                // status:managed ". Without a rule filter it is " status:managed ".
                if (onlyActive)
                {
                    if (!string.IsNullOrEmpty(query))
                    {
                        query += "  ";
                    }
                    query += " status:managed ";
                }

                // Null or empty when the rule has no filter and onlyActive is false.
                listReq.Query = query;

                string sMessage = "\n" + System.DateTime.Now + ": Querying devices from Google";

                if (!string.IsNullOrEmpty(forOrgUnit))
                {
                    if (includeChildrenOUs)
                    {
                        sMessage += ", inside the OU:'" + forOrgUnit + "' and all its children OUs,";
                    }
                    else
                    {
                        sMessage = "\tOU:'" + forOrgUnit + "' (not including children OUs)"; 
                    }

                }
                else
                {
                    sMessage += " from the root / and all children OUs,";
                }

                if (string.IsNullOrEmpty(query))
                {
                    sMessage += " with NO additional filter/query for Google (all devices)";
                }
                else
                {
                    sMessage += "\t\t[filter: '" + query + "'  (Times are UTC) ]";
                }

                // Uses the same choice of log level as GetDevicesRequest.
                if (!string.IsNullOrEmpty(forOrgUnit) && !includeChildrenOUs)
                {
                    _importRule.Logger.LogInformation(sMessage, MqEventLog.EventLogLevel.ExtraLog);
                }
                else
                {
                    sMessage += ". Other filters might be applied after on the VIZOR side.";
                    _importRule.Logger.LogInformation(sMessage, MqEventLog.EventLogLevel.Information);
                }

            }
            catch (System.Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            
            return listReq;
        }



        public int CountDevices()
        {
            // Running total across all OUs. It stays zero if the rule or the service is null, or
            // if the first step throws.
            int iCountDevices = 0;

            try
            {
                if (_importRule != null && _directoryService != null)
                {
                    // Source_Filter_1 is parsed as a multi-choice list, and each value is taken as
                    // an OU path to count.
                    MultiChoiceValues ous = new MultiChoiceValues(_importRule.Source_Filter_1);

                    _importRule.Logger.LogInformation("Counting the number of devices per Org Unit for tenant:" + _importRule.TenantID + ". Number of OUs: " + ous.Values.Count, MqEventLog.EventLogLevel.Information);
                    // Commits the start message before the per-OU paged calls begin.
                    _importRule.CommitLog();
                    
                    foreach (string ou in ous.Values)
                    {
                        // Each OU is counted with child OUs included and BASIC projection. A
                        // failure inside one OU adds zero, and the loop moves on to the next OU.
                        iCountDevices += CountDevicesInOU(_importRule, ou, _directoryService);
                    }

                    _importRule.Logger.LogInformation("Finished counting devices per Org Unit", MqEventLog.EventLogLevel.Information);
                }
                else
                {
                    MqEventLog.LogInformation("The Google Directory Service is null", MqEventLog.EventLogLevel.Information);
                }

                // Commits whatever was logged, including the per-OU totals.
                _importRule.CommitLog();
            }
            catch (System.Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return iCountDevices;
        }



        /// <summary>
        /// Counts one OU by paging through every device list response and adding each page's size.
        /// Execute is called directly, so there are no retries: any error is logged and the OU
        /// counts as 0. A null service also gives 0.
        /// </summary>
        private int CountDevicesInOU(ImportRule importRule, string orgUnit, DirectoryService directoryService)
        {
            try
            {
                if(directoryService != null)
                {
                    // Serves only as a running counter here; the page number and last item are
                    // never updated.
                    ProgressOfItemsProcessed progress = new ProgressOfItemsProcessed()
                    {
                        CurrentPage = 0,
                        LastItemProcessed = "",
                        PageSize = 100,
                        TotalProcessed = 0
                    };

                    // Goes through the two-argument overload, so child OUs are included and the
                    // rule's filter and default parameters apply.
                    ChromeosdevicesResource.ListRequest listReq = GetDevicesRequest(orgUnit, ChromeosdevicesResource.ListRequest.ProjectionEnum.BASIC);

                    ChromeOsDevices cDevices = listReq.Execute();
                    IList<ChromeOsDevice> cDevicesPage = cDevices.Chromeosdevices;

                    // An OU with no devices gets a null list on the first page, so the loop body
                    // never runs and the total is 0.
                    while (cDevicesPage != null)
                    {
                        // Example: pages of 100, 100 and 37 devices give 237.
                        progress.TotalProcessed = progress.TotalProcessed + cDevicesPage.Count;
                        
                        // An empty NextPageToken marks the last page, and clearing cDevicesPage
                        // ends the loop.
                        if (!string.IsNullOrEmpty(cDevices.NextPageToken))
                        {
                            listReq.PageToken = cDevices.NextPageToken;
                            cDevices = listReq.Execute();
                            cDevicesPage = cDevices.Chromeosdevices;
                        }
                        else
                        {
                            cDevicesPage = null;
                        }
                    }


                    //Log the % and total
                    string sBody = "The number of devices in Org Unit :" + orgUnit + " is: " + progress.TotalProcessed;
                    importRule.Logger.LogInformation(sBody, MqEventLog.EventLogLevel.Information);
                    // Commits after each OU, so the totals appear one by one.
                    importRule.CommitLog();
                    return progress.TotalProcessed;
                }
            }
            catch (System.Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return 0;
        }



        /// <summary>
        /// Decides whether to retry purely from the exception message.
        /// </summary>
        private static bool ShouldRetryOnException(Exception e)
        {
            bool shouldRetry = false;
            string lowMess = e.Message.ToLower(); //Use lower case as we want to ignore upper case vs lower

            // Background errors typically need retries
            //sometimes the exception message does not even contain it, examples:
            //InternalServerError = "Internal Error. Failed to complete the request"
            if (lowMess.Contains("internalservererror")
                || lowMess.Contains(@"userratelimitexceeded") 
                || lowMess.Contains(@"ratelimitexceeded")
                || lowMess.Contains(@"request rate higher")
                || lowMess.Contains(@"quotaexceeded"))
            {
                // Set only on a substring match, so "userRateLimitExceeded" in any casing matches.
                // Wording such as "Rate limit exceeded", with spaces, contains none of these
                // phrases and is not retried. Every other error, such as not found or bad request,
                // returns false.
                shouldRetry = true;

            }

            return shouldRetry;
        }


        /// <summary>
        /// https://github.com/googleapis/google-api-dotnet-client/blob/main/Src/Support/Google.Apis.Core/Requests/ClientServiceRequest.cs
        /// </summary>
        /// <typeparam name="TResponse"></typeparam>
        /// <param name="request"></param>
        /// <returns></returns>
        public static TResponse ExecuteRequest<TResponse>(DirectoryBaseServiceRequest<TResponse> request, ImportRule importRule, out bool doNotTryAgain)
        {
            // Uses the class defaults: up to 20 retryable failures, with a first wait of 2000 ms.
            return ExecuteRequest(request, DEFAULT_MAX_RETRIES, DEFAULT_INITIAL_WAIT, importRule, out doNotTryAgain);
        }

        /// <summary>
        /// https://github.com/googleapis/google-api-dotnet-client/blob/main/Src/Support/Google.Apis.Core/Requests/ClientServiceRequest.cs
        /// </summary>
        /// <typeparam name="TResponse"></typeparam>
        /// <param name="request"></param>
        /// <returns></returns>
        public static TResponse ExecuteRequest<TResponse>(DirectoryBaseServiceRequest<TResponse> request, 
                                                    int maxRetries, 
                                                    int initialWaitBeforeRetry, 
                                                    ImportRule importRule, 
                                                    out bool doNotTryAgain)
        {
            // Counts retryable failures only. A success or a non-retryable failure leaves the loop
            // at once.
            int retries = 0;
            // Returned unchanged, which is null for reference responses, when the call fails, when
            // the retry cap is reached, or when maxRetries is zero or less and no attempt is made.
            TResponse response = default(TResponse);
            // Stays false except in the expired-token case. False with a null result therefore
            // means there was no answer for some other reason.
            doNotTryAgain = false;

            while (retries < maxRetries)
            {

                try
                {
                    // Logged at ExtraLog level before every attempt, with the rule ID and the
                    // serialized REST path.
                    MqEventLog.LogInformation("Sending request to Google method:" + request.MethodName + ", Int ID:" + importRule.ID + ", " + VNString.JSON_Serialize(request.RestPath), MqEventLog.EventLogLevel.ExtraLog);
                    response = request.Execute();
                    
                    // A null response from Google still ends the loop; its content is not
                    // inspected.
                    break;
                }
                catch (Exception ex)
                {
                    // Rate-limit, quota and server-error messages are retried; everything else
                    // goes to the else branch.
                    bool retry = ShouldRetryOnException(ex);
                    if (retry)
                    {
                        retries++;
                        // Linear backoff: with the defaults the waits are 2, 4, 6 … seconds. After
                        // the last allowed failure the sleep still happens, and then the loop ends
                        // without another attempt.
                        System.Threading.Thread.Sleep(initialWaitBeforeRetry * retries); //try to allow for diminishing the load on the request
                    }
                    else
                    {
                        // Non-retryable errors are logged once and end the loop.
                        MqEventLog.LogError(ex);

                        // A case-sensitive check on the original message, unlike the lowercased
                        // retry test.
                        if (ex.Message.Contains("Token has been expired or revoked"))
                        {
                            SystemNotificationSender emailSender;
                            emailSender = new SystemNotificationSender(importRule.Session);
                            
                            // A notification goes out through the session's system sender for
                            // every call that meets this error.
                            emailSender.Send("Google Token Expired", "Google Token Expired in the system:\n<Local Computer Info>\nPlease attend.", false);

                            //No need to retry since it has to be solved via code. 
                            doNotTryAgain = true;
                        }

                        // Ends the loop both for the token case and for any other non-retryable
                        // error.
                        break;
                    }

                }
            }

            return response;
        }



        /// <summary>
        /// Runs the health analysis and sends a notification only when it reports a problem. The
        /// analysis log is returned in both cases, so the caller can show it.
        /// </summary>
        public static string CheckAssetSyncIsHealthy(MqCensusSessionCore session)
        {
            string log = "";

            try
            {
                SystemNotificationSender emailSender;
                // Created before the analysis, so a failure here returns an empty log.
                emailSender = new SystemNotificationSender(session);

                // The log is filled through the ref parameter even when the result is healthy.
                if (!AssetSyncIsHealthy(session, ref log))
                {
                    emailSender.Send("Google Sync may need to be verified", 
                                    "Please verify the synchronization of Google assets is functioning correctly in the computer:\n<Local Computer Info>" + 
                                    log + 
                                    "\nPlease attend.", false);
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return log;
        }


        //Returns true if the asset synchronization is healthy, it also provides a log of what is going on.
        private static bool AssetSyncIsHealthy(MqCensusSessionCore session, ref string log)
        {
            bool notSynced = false;
            log = "\nAnalyzing the Google integrations...\n";

            try
            {
                VNProject mainProj = session.Projects.Get(VNProject.ProjTemplate.Computers);
                // The IDs come from the session's configuration items. An empty array leaves the
                // result healthy, with only the header in the log.
                int[] iGoogleIntegrationIDs = session.ConfigurationItems.GetGoogleIntegrationIDs();

                foreach (int id in iGoogleIntegrationIDs)
                {
                    ImportRule gIntegration = ImportRuleCollection.Get(id, session);

                    // A record that cannot be found (null) goes to the else branch, which logs it
                    // with no last run, and the analysis goes on with the next integration.
                    if (gIntegration != null && gIntegration.Enabled)
                    {
                        // LastRun is read from the integration's scheduled task and written into
                        // the log before the check.
                        log += "\nIntegration ID: " + id + ".\nThe last time it ran was on " + gIntegration.ScheduledTask.LastRun;
                        
                        // TimeSpan.Days counts whole days, so a run 5 days and 23 hours ago still
                        // passes, and only 6 full days or more fails. A stale integration skips
                        // the count checks through continue.
                        if ((DateTime.Now - gIntegration.ScheduledTask.LastRun).Days > MAX_INACTIVITY_DAYS)
                        {
                            notSynced = true;
                            log += "... NOT OK";
                            continue;
                        }
                        else
                        {
                            log += "...OK";
                        }
                        
                        // Counters stored on the integration's own configuration record from its
                        // last run. They only feed the log.
                        int iProcessedLastTime = gIntegration.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Total_Processed2);
                        log += "\nTotal processed last time (Configuration Item):" + iProcessedLastTime;

                        int iProcessedLastTimeAdded = gIntegration.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Total_Added2) +
                            gIntegration.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Total_Synchronized2);

                        log += "\nTotal added or synchronized last time (Configuration Item):" + iProcessedLastTimeAdded;

                        // Midnight today minus five days; the same expression is rebuilt for the
                        // log text below.
                        DateTime olderThanDate = DateTime.Today.AddDays(-MAX_INACTIVITY_DAYS);

                        // Imports into the Computers project from this integration since the
                        // cutoff, as counted by the rule.
                        int iTotalImported = gIntegration.CountImportedSince_Assets(mainProj, olderThanDate);
                        log += "\nTotal imported in the assets project since " + 
                                        MAX_INACTIVITY_DAYS +
                                        " days ago (" + DateTime.Today.AddDays(-MAX_INACTIVITY_DAYS) + "): " + iTotalImported;


                        // The active count covers assets in the Computers project whose
                        // IntegrationSource is this integration and whose State field equals 1.
                        ConditionExpressionCollection cec = new ConditionExpressionCollection();

                        cec.AndEquals(mainProj.Fields.GetField(Asset.DtsFields.IntegrationSource), gIntegration.ID);
                        cec.AndEquals(mainProj.Fields.GetField(Asset.DtsFields.State), 1);

                        int iTotalActive = mainProj.Records.GetCount(cec);
                        log += "\nTotal active in the assets project from this Google source:" + iTotalActive;

                        int perc = 0;
                        // With no matching assets the percentage check is skipped, so an
                        // integration that ran recently counts as healthy.
                        if (iTotalActive > 0)
                        {
                            // Integer division truncates. 44 imported out of 50 active gives 4400
                            // / 50 = 88, which is flagged; 45 gives 90, which passes. More imports
                            // than active assets gives over 100, which also passes.
                            perc = Math.Abs((iTotalImported * 100) / iTotalActive);

                            if (perc >= 90)
                            {
                                log += "\nThe % of assets synchronized recently vs the total active is good (" + perc + "%) ...OK";
                            }
                            else
                            {
                                log += "\nThe % of assets synchronized recently vs the total active is NOT great (" + perc + "%). Maybe this is Not OK unless these assets are retired in Google but not in VIZOR.";
                                notSynced = true;
                            }

                            // Zero processed is only noted in the log and does not change the
                            // result.
                            if (iProcessedLastTime == 0)
                            {
                                log += "\nTotal processed last time: 0 ??? ... Not necessarily a problem if they have not been updated.";
                            }

                        }
                    }
                    else
                    {
                        // Disabled or missing integrations are logged and never affect the result.
                        // The null-conditional keeps a missing one from throwing here.
                        log += "\nThe integration ID: " + id + " is not enabled and was last run on:" + gIntegration?.ScheduledTask.LastRun;
                    }

                }


                // The full log also goes to the event log at ExtraLog level.
                MqEventLog.LogInformation(log, MqEventLog.EventLogLevel.ExtraLog);

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            // If an exception stops the loop midway, only the flags set so far decide the result.
            return !notSynced;
        }


        /// <summary>
        /// Suspends the Google account whose ID is the local user's ExternalID by sending an update
        /// with Suspended set to true. Returns true once the call returns without throwing. A blank
        /// ExternalID makes no call and returns false, and a null user ends in the catch with
        /// false.
        /// </summary>
        public bool SuspendUser(UserAccount user)
        {
            bool success = false;

            try
            {

                if (!string.IsNullOrWhiteSpace(user.ExternalID))
                {                
                    // Suspended is the only property set on the outgoing object.
                    User user2Update = new User();
                    user2Update.Suspended = true;
                    _directoryService.Users.Update(user2Update, user.ExternalID).Execute();

                    MqEventLog.LogInformation("Google user with ID=" + user.ExternalID + " was suspended, VZ user: " + user.ID);
                    success = true;
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return success;
        }



        /// <summary>
        /// Makes the import rule point at the organization whose external ID is the Google tenant
        /// ID, linking or creating one through LinkToOrganization when none carries it. Nothing
        /// happens without a service or a tenant ID.
        /// </summary>
        public void LoadOrganization()
        {
            try
            {
                if (_directoryService != null && !string.IsNullOrEmpty(_importRule.TenantID))
                {
                    //Find first if the organization exists, if not, create it.
                    OrganizationAccount org = _session.Organizations.FindWithExternalID(_importRule.TenantID);
                    
                    // No organization carries the tenant ID yet, so one is found by email domain
                    // or created.
                    if (org == null)
                    {
                        //Will link the VZ org to the tenant id of Google
                        LinkToOrganization(_directoryService, _importRule);
                    }
                    else
                    {
                        //Link if they are inconsisten for some reason                        
                        if (_importRule.Organization == null || _importRule.Organization.ID != org.ID)
                        {
                            // Replaces a missing or different organization on the rule with the
                            // one found by tenant ID; an identical one is left as it is.
                            _importRule.Organization = org;
                        }
                    }

                    // Logged at ExtraLog level with the organization now on the rule.
                    MqEventLog.LogInformation("Using organization:" + _importRule.Organization.ID + " for Google tenant " + _importRule.TenantID, MqEventLog.EventLogLevel.ExtraLog);
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Works out a domain for the tenant. Then it either stamps the tenant ID onto an existing
        /// organization that uses that domain, or creates a new organization. When no domain can be
        /// found at all, nothing is linked and the rule's organization is left untouched.
        /// </summary>
        private void LinkToOrganization(DirectoryService directoryService, ImportRule importRule)
        {
            try
            {
                //First try the API
                 UserAccountBase org = GetOrganizationFromGoogleCustomer(directoryService, importRule.TenantID);
                
                //If no domain id exists try directly
                if(string.IsNullOrWhiteSpace(org.Email))
                {
                    // Fallback when the customer record gave no domain: the first domain listed
                    // for the tenant is written into org.Email.
                    SetOrganizationDomainFromGoogleDomains(directoryService, org, importRule.TenantID);
                }
                
                //If the domain found use it along with the external id
                if (!string.IsNullOrEmpty(org.Email))
                {
                    // A bare domain is turned into an address by prefixing "info@", so the lookup
                    // by member email and the new organization both use an address form.
                    if (!org.Email.Contains("@"))
                    {
                        org.Email = "info@" + org.Email;
                    }

                    // Searches by the composed email through FindFromMemberEmail.
                    OrganizationAccount existingOrg = _session.Organizations.FindFromMemberEmail(org.Email);
                    
                    //If it exists check that the external ID is using the same tenant
                    if(existingOrg != null)
                    {
                        MqEventLog.LogWarning("The organization :" + existingOrg.Name + " is already using the email domain " + org.Email + " but not using the external customer id (Tenant): " + importRule.TenantID + "\nUpdating the organization to have the external id for faster lookup.", MqEventLog.EventLogLevel.Information);
                        // Saves the tenant ID as the organization's ExternalID, so later
                        // LoadOrganization calls find it by tenant ID directly.
                        FieldValueCollection fvc = existingOrg.DtsRec.FieldValuesToSave();
                        fvc.Add(UserAccount.DtsFields.ExternalID, importRule.TenantID);
                        existingOrg.DtsRec.Update(fvc);

                        importRule.Organization = existingOrg;
                    }
                    else
                    {
                        //The own email can include a subdirectory, which means it has a parent and child, but cannot have multiple subdirectories
                        MqEventLog.LogInformation("Creating a new org, since none found using the domain:" + org.Email, MqEventLog.EventLogLevel.ExtraLog);
                        // The new organization takes the name, email, external ID and, when
                        // resolved, the location gathered from Google.
                        int id = _session.Organizations.Create(org);
                        // The rule is pointed at the new record through the ID that Create
                        // returned.
                        importRule.Organization = new OrganizationAccount(_session, id);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Builds an organization template from the Google customer record: the domain as email,
        /// the tenant ID as external ID, the postal organization name, and a location matched from
        /// the country code. It never returns null. If a call fails, the fields set before the
        /// failure are kept and the rest stay unset, which LinkToOrganization then checks through
        /// Email.
        /// </summary>
        UserAccountBase GetOrganizationFromGoogleCustomer(DirectoryService directoryService, string customerID)
        {
            UserAccountBase org = new UserAccountBase();

            try
            {                
                Customer cus = directoryService.Customers.Get(customerID).Execute();
                org.Email = cus.CustomerDomain;
                org.ExternalID = customerID;
                org.Name = cus.PostalAddress.OrganizationName;
                
                if(string.IsNullOrEmpty(org.Name))
                {
                    // Fallback name built from the domain when the postal record has no
                    // organization name.
                    org.Name = "Organization: " + org.Email;
                }

                // The country code is mapped to a country name, and a location with that short
                // name is looked up. The location stays unset when either step finds nothing.
                string countryName = VNLocationCollection.GetCountryName(cus.PostalAddress.CountryCode);

                if (!string.IsNullOrEmpty(countryName))
                {
                    VNLocation loc = _session.Locations.GetByShortName(countryName);
                    
                    if (loc != null)
                    {
                        org.LocationID = loc.ID;
                    }
                }

                MqEventLog.LogInformation("Customer domain from customers is:" + org.Email + "\nExternal ID: " + org.ExternalID + "\nOrg name: " + org.Name + "\nCountry:" + countryName, MqEventLog.EventLogLevel.Information);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("Error using Google customer entity. Error:" + ex);
            }

            return org;
        }

        /// <summary>
        /// Uses the first domain Google lists for the customer. An empty list or a failed call is
        /// logged and leaves org.Email as it was.
        /// </summary>
        void SetOrganizationDomainFromGoogleDomains(DirectoryService directoryService, UserAccountBase org, string customerID)
        {
            try
            {
                Domains2 domains = directoryService.Domains.List(customerID).Execute();
                org.Email = domains.Domains[0].DomainName;

                MqEventLog.LogInformation("Customer domain from domains:" + org.Email, MqEventLog.EventLogLevel.Information);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("Error using Google domains:" + ex);
            }
        }

        /// <summary>
        /// Returns the Google OrgUnitId for an OU path, or null when the lookup fails. The full OU
        /// details are written to the rule's log.
        /// </summary>
        public string GetOUID(string ouName)
        {
            string ouID = null;
            try
            {
                // Leading and trailing slashes are removed before the path is sent. A null name
                // throws here, which yields null.
                ouName = ouName.Trim('/');

                OrgUnit orgUnit = _directoryService.Orgunits.Get(_importRule.TenantID, ouName).Execute();
                _importRule.Logger.LogInformation("OrgUnit details:" + VNString.JSON_Serialize(orgUnit), MqEventLog.EventLogLevel.Information);
                ouID = orgUnit.OrgUnitId;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return ouID;
        }

        
        
        /// <summary>
        /// Lists every OU under the given path, including deeper levels since Type is All, and
        /// returns their full paths. Returns null when Google sends no units or the call fails.
        /// </summary>
        public IEnumerable<string> GetAllOUChildren(string ouName)
        {
            IEnumerable<string> ouFullNames = null;
            try
            {
                //https://developers.google.com/admin-sdk/directory/v1/guides/search-orgs
                ouName = ouName.Trim('/');
                
                OrgunitsResource.ListRequest listReq = _directoryService.Orgunits.List(_importRule.TenantID);
                listReq.Type = OrgunitsResource.ListRequest.TypeEnum.All;
                listReq.OrgUnitPath = ouName;
                
                OrgUnits orgsCollection = listReq.Execute();
                IList<OrgUnit> orgUnits = orgsCollection.OrganizationUnits;

                int iTotalChildren = 0;

                if (orgUnits != null)
                {                    
                    // Select is deferred, but it runs over the list already fetched, so
                    // enumerating the result again does not call Google again.
                    ouFullNames = orgUnits.Select(x => x.OrgUnitPath);
                    // Count enumerates once to get the number written to the log.
                    iTotalChildren = ouFullNames.Count();
                }

                _importRule.Logger.LogInformation("OrgUnit [" + ouName + "] has a total of "+ iTotalChildren +" child OUs.", MqEventLog.EventLogLevel.ExtraLog);
            }
            catch(Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return ouFullNames;
        }

        /// <summary>
        /// Looks up one device with an "id:" query built from the serial number, and returns the
        /// first device in the serial-sorted response, or null. The call goes through
        /// ExecuteRequest, so rate limits are retried. answered is true whenever Google returned a
        /// response object, even one with no devices, so callers can tell a device that is not in
        /// Google from no answer; doNotTryAgain comes from ExecuteRequest.
        /// </summary>
        public ChromeOsDevice GetDeviceDetailsFromGoogle(string sn, out bool doNotTryAgain, out bool answered)
        {
            ChromeOsDevice chDevice = null;
            doNotTryAgain = false;
            answered = false;
            try
            {
                // An empty serial makes no call and leaves both flags false.
                if (!string.IsNullOrEmpty(sn))
                {
                    ChromeosdevicesResource.ListRequest listReq = _directoryService.Chromeosdevices.List(_importRule.TenantID);
                    listReq.OrderBy = ChromeosdevicesResource.ListRequest.OrderByEnum.SerialNumber;
                    listReq.Projection = ChromeosdevicesResource.ListRequest.ProjectionEnum.FULL;
                    listReq.SortOrder = ChromeosdevicesResource.ListRequest.SortOrderEnum.ASCENDING;
                    listReq.Query = "id:" + sn;

                    string sMessage = "\n" + System.DateTime.Now + ": Querying the devices from Google: " + sn;
                    ChromeOsDevices cDevices = ExecuteRequest(listReq, _importRule, out doNotTryAgain);
                    // Set before the device list is checked, so an empty result still counts as
                    // answered.
                    answered = cDevices != null;
                    int iTotalItems = 0;

                    if (cDevices != null && cDevices.Chromeosdevices != null)
                    {
                        iTotalItems = cDevices.Chromeosdevices.Count;
                    }

                    sMessage += "Google returned: " + iTotalItems + " devices ";

                    // Only the first match is used when several come back.
                    if (iTotalItems > 0)
                    {
                        chDevice = cDevices.Chromeosdevices[0];
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return chDevice;
        }

        /// <summary>
        /// Walks every device in the tenant page by page, pushing the local OU to Google for each
        /// matching asset that differs and is allowed. Paging stops when Google has no more pages,
        /// or when the processed total has reached the rule's MaxToProcess; 0 means no limit.
        /// </summary>
        public void UpdateOUOfDevicesInGoogle()
        {
            try
            {
                if (_directoryService != null)
                {
                    //sort is ASC by default
                    MqEventLog.LogInformation("Getting list for Directory Name:" + _directoryService.Name, MqEventLog.EventLogLevel.ExtraLog);

                    const int defaultPageSize = 100;
                    ProgressOfItemsProcessed progress = new ProgressOfItemsProcessed()
                    {
                        CurrentPage = 0,
                        LastItemProcessed = "",
                        PageSize = defaultPageSize,
                        TotalProcessed = 0
                    };

                    // An empty OU path lists the whole tenant.
                    ChromeosdevicesResource.ListRequest listReq = GetDevicesRequest("", ChromeosdevicesResource.ListRequest.ProjectionEnum.FULL);

                    // A direct Execute without retries; an error ends the whole run through the
                    // catch below.
                    ChromeOsDevices cDevices = listReq.Execute();

                    if (cDevices != null)
                    {
                        // A page without a device list ends the walk.
                        while (cDevices != null && cDevices.Chromeosdevices != null)
                        {
                            progress.CurrentPage++;
                            UpdateOUOfDevicesInGoogle(cDevices.Chromeosdevices, progress);
                            // Reports the finished page to the rule through the progress object.
                            progress.OnPageComplete("Update OU Of Devices In Google", _importRule);
                            
                            // The limit is checked only between pages. With a MaxToProcess of 250
                            // and pages of 100, the walk stops after the third page, at 300
                            // devices.
                            if (!string.IsNullOrEmpty(cDevices.NextPageToken)
                                && (progress.TotalProcessed < _importRule.MaxToProcess || _importRule.MaxToProcess == 0))
                            {
                                listReq.PageToken = cDevices.NextPageToken;
                                cDevices = listReq.Execute();
                            }
                            else
                            {
                                // Reached both when the limit is hit and when Google has no more
                                // pages.
                                MqEventLog.LogInformation("Limit of " + _importRule.MaxToProcess +
                                                          " items to process. 0 means no limit.", MqEventLog.EventLogLevel.Information);
                                cDevices = null;
                            }
                            
                        }
                    }

                    MqEventLog.LogInformation("Finished for Tenant:" + _importRule.TenantID + 
                                                        ", total items processed: " + progress.TotalProcessed, MqEventLog.EventLogLevel.ExtraLog);

                }
                else
                {
                    MqEventLog.LogInformation("The Google Directory Service is null", MqEventLog.EventLogLevel.Information);
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }


        /// <summary>
        /// Processes one page by matching each device to a Computers asset, using its DeviceId as
        /// the external ID. Every device counts toward progress, whether or not an asset is found.
        /// An exception stops the rest of this page, but the caller goes on to the next page.
        /// </summary>
        private void UpdateOUOfDevicesInGoogle(IList<ChromeOsDevice> chromeDevicesPage, ProgressOfItemsProcessed processProgress)
        {
            try
            {
                VNProject mainProj = _session.Projects.Get(VNProject.ProjTemplate.Computers);

                foreach (ChromeOsDevice device in chromeDevicesPage)
                {
                    DtsRecord assetRec = mainProj.Records.GetRecordWithExternalID(device.DeviceId);
                    UpdateOUDeviceInGoogle(device, assetRec);

                    processProgress.LastItemProcessed = device.SerialNumber;
                    processProgress.TotalProcessed++;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }


        /// <summary>
        /// This means changes in the OU will be synchronized from VIZOR to Google
        /// </summary>
        /// <param name="device"></param>
        /// <param name="assetRec"></param>
        private void UpdateOUDeviceInGoogle(ChromeOsDevice device, DtsRecord assetRec)
        {
            try
            {
                string googleOU = device.OrgUnitPath;

                if (assetRec != null)
                {
                    string vzOu = assetRec.GetFieldValueS(Asset.DtsFields.Organizational_Unit);
                    // The comparison goes through DtsField_Text.Equal rather than plain string
                    // equality.
                    if (!DtsField_Text.Equal(googleOU, vzOu))
                    {
                        MqEventLog.LogInformation("Asset ID:" + assetRec.ID + " has an OU in VZ:\n" + vzOu + " but the OU in Google is:\n" + googleOU, MqEventLog.EventLogLevel.Warning);
                        Asset asset = new Asset(assetRec);
                        // Sets the external ID from Google, so the move targets this device ID.
                        asset.ExternalID = device.DeviceId;
                        
                        // The move only happens if the asset passes the allow-query check.
                        UpdateOUOfDeviceInGoogleIfAllowed(asset, vzOu);
                    }
                    else
                    {
                        MqEventLog.LogInformation("Asset ID:" + assetRec.ID + " has an OU in VZ:\n" + vzOu + " and it is in sync with the OU in Google.", MqEventLog.EventLogLevel.ExtraLog);
                    }

                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }


        /// <summary>
        /// Moves the device only if the asset's record is in the project's stored query with ID 95;
        /// otherwise it returns false without calling Google. There is no catch here, so errors
        /// from the query lookup reach the caller.
        /// </summary>
        public bool UpdateOUOfDeviceInGoogleIfAllowed(Asset asset, string newOU)
        {
            bool success = false;
            VNQuery queryAllowUpdateOU = asset.DtsRecAsset.Project.Queries.Get(95);

            if (asset.DtsRecAsset.InQuery(queryAllowUpdateOU))
            {
                string deviceID = asset.ExternalID;

                success = UpdateOUOfDeviceInGoogle(deviceID, newOU);
            }

            return success;
        }

        /// <summary>
        /// Moves one device to newOU for the rule's tenant. Returns true when Google answers with
        /// an empty string; any other text is logged as an error. Exceptions are logged and give
        /// false, and a null rule makes no call.
        /// </summary>
        public bool UpdateOUOfDeviceInGoogle(string deviceID, string newOU)
        {
            bool success = false;
            
             // Logged before the attempt, whether or not the move goes ahead.
             MqEventLog.LogInformation("Moving Google device:" + deviceID + " to OU:" + newOU, MqEventLog.EventLogLevel.Information);

            try
            {
                if (_importRule != null)
                {
                    ChromeOsMoveDevicesToOu moveDevices = new ChromeOsMoveDevicesToOu();
                    // A one-element array: only this device is sent in the move request.
                    moveDevices.DeviceIds = new string[1] { deviceID };

                    string response = _directoryService.Chromeosdevices.MoveDevicesToOu(moveDevices, _importRule.TenantID, newOU).Execute();

                    if (string.IsNullOrEmpty(response))
                    {
                        success = true;                        
                    }
                    else
                    {
                        MqEventLog.LogError("Error: " + response);
                    }

                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return success;
            
        }


        public void UpdateOUOfDevicesInGoogle_ModifiedSince(DateTime modifiedSinceTS)
        {
            try
            {
                // Checks assets of this integration updated at or after modifiedSinceTS that also
                // meet stored query 95. Each one is looked up by serial in Google, and its device
                // is moved when the OU differs. Every asset costs one lookup with retries, and the
                // loop stops once a lookup reports an expired token.
                VNProject mainProj = _session.Projects.Get(VNProject.ProjTemplate.Computers);
                ConditionExpressionCollection cec = new ConditionExpressionCollection();

                cec.AndEquals(mainProj.Fields.GetField(Asset.DtsFields.IntegrationSource), _importRule.ID);
                cec.AndGTE(mainProj.Fields.GetField(Asset.DtsFields.UpdatedDate), modifiedSinceTS);

                VNQuery cNeedingUpdateOU = mainProj.Queries.Get(95);
                ConditionExpressionCollection cesOU = cNeedingUpdateOU.ConditionExpressions.Clone();
                cec.AppendWithParentheses(cesOU);

                int totalAssets = 0;
                List<DtsRecord> assets = mainProj.Records.GetRecords(cec);

                if (assets != null && assets.Count > 0)
                {
                    totalAssets = assets.Count;
                }

                MqEventLog.LogInformation("Starting to update the OU of devices in Google for assets modified since " + modifiedSinceTS + ". Number of assets to check:" + totalAssets, MqEventLog.EventLogLevel.Information);

                if (totalAssets > 0)
                {
                    foreach (DtsRecord asset in assets)
                    {
                        bool doNotTryAgain;
                        // answered is discarded, so a missing device and a failed lookup both just
                        // skip this asset.
                        ChromeOsDevice device = GetDeviceDetailsFromGoogle(asset.GetFieldValueS(Asset.DtsFields.SerialNumber), out doNotTryAgain, out _);

                        if (device != null)
                        {
                            UpdateOUDeviceInGoogle(device, asset);
                        }
                        
                        if(doNotTryAgain) //To process if the token expired
                        {
                            break;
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
        /// Handles assets marked lost. Without a Lost OU on the rule, each device is disabled
        /// through a new GoogleActionExecuter; with one, the asset's Organizational_Unit field is
        /// set to that OU. The result is true if any disable succeeded or any record took the Lost
        /// OU branch, and a later failure does not turn it back to false. Missing records are
        /// skipped.
        /// </summary>
        public bool OnLostDevices(int[] assetIDs)
        {
            bool success = false;

            try
            {
                MqEventLog.LogInformation("For assset id:" + string.Join(",", assetIDs), MqEventLog.EventLogLevel.Information);

                // An empty array does nothing and returns false.
                if (assetIDs != null && assetIDs.Count() > 0)
                {
                    VNProject mainProj = _session.Projects.Get(VNProject.ProjTemplate.Computers);

                    foreach (int aID in assetIDs)
                    {
                        DtsRecord rec = mainProj.Records.GetRecord(aID);
                        
                        if (rec != null)
                        {
                            string lostOU = _importRule.LostOU;
                            // Loads the asset with its ExternalID field for the action.
                            AssetBase assetBase = new AssetBase(rec, Asset.DtsFields.ExternalID);
                            
                            if (string.IsNullOrEmpty(lostOU))
                            {
                                MqEventLog.LogInformation("Disabling device:" + assetBase.ExternalID, MqEventLog.EventLogLevel.Information);
                                GoogleActionExecuter gActionExec = new GoogleActionExecuter(this, _session);

                                // Passed to the action along with the asset.
                                FieldValueCollection fvc = mainProj.FieldValuesToSave();
                                if (gActionExec.Execute(assetBase, Asset.Action.DisableDevice, fvc))
                                {
                                    success = true;
                                }
                            }
                            else
                            {
                                success = rec.UpdateField(Asset.DtsFields.Organizational_Unit, lostOU);
                                //Executing the action above will move the device to the Lost OU in Google as well.

                                success = true;

                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return success;
        }




        /// <summary>
        /// Re-imports a single asset from Google by its serial number through SyncDevices. With a
        /// non-empty serial, the OU list refresh is skipped. A serial that is still null after
        /// reloading throws at Trim and is logged.
        /// </summary>
        public void SyncDevice(AssetBase asset)
        {
            try
            {
                // A blank or null serial number on the passed asset is loaded again from its
                // stored record before the Google query is built.
                if (string.IsNullOrWhiteSpace(asset.SerialNumber))
                {
                    Asset a = new Asset(_session.Projects.Get(VNProject.ProjTemplate.Computers), asset.ID);
                    asset.SerialNumber = a.SerialNumber;                    
                }

                _importRule.Logger.LogInformation("Synchronizing with Google: asset " + asset.ID + " with SN:" + asset.SerialNumber, MqEventLog.EventLogLevel.Information);

                ImportProcessParameters parameters = new ImportProcessParameters();
                // The time window never applies here, because the single-item clause outranks it
                // in GetDevicesRequest.
                parameters.ImportFromTS = DateTime.MinValue;
                // Trimmed so stray spaces do not enter the id: query.
                parameters.ImportItemOnly = asset.SerialNumber.Trim(); 

                SyncDevices(parameters);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }


        /// <summary>
        /// Runs a device import: it refreshes the OU choice list unless a single item is requested,
        /// then imports with continuation off and finalizes the rule.
        /// </summary>
        public void SyncDevices(ImportProcessParameters parameters)
        {
            try
            {
                MqEventLog.LogInformation("Starting to sync devices with Google.", MqEventLog.EventLogLevel.ExtraLog);

                if (_importRule != null)
                {
                    // Refreshes the OU choices only for syncs that are not limited to one item.
                    if(parameters != null && string.IsNullOrEmpty(parameters.ImportItemOnly))
                    {
                        SyncOUs();
                    }

                    GoogleAssetImporter integration = new GoogleAssetImporter(_directoryService, _session, _importRule);
                    // Continuation is turned off on the caller's object for every run started
                    // here.
                    parameters.UseImportContinuation = false;
                    integration.Import(parameters);
                    _importRule.FinalizeImport(2);
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }


        /// <summary>
        /// Collects the IDs of Computers assets with status Lost that were updated at or after the
        /// given time and meet stored query 95. They are handed to OnLostDevices, and its result is
        /// returned.
        /// </summary>
        public bool OnLostAllDevices(DateTime onlyIfModifiedSince)
        {
            bool success = false;

            try
            {
                //Process only from the modified date and status=lost, since there is an export going on when this is called at the end
                MqEventLog.LogInformation("Processing all the assets that are in status Lost, modified since:" + onlyIfModifiedSince, MqEventLog.EventLogLevel.Information);
                VNProject computersProject = _session.Projects.Get(VNProject.ProjTemplate.Computers);
                ConditionExpressionCollection cecLost = new ConditionExpressionCollection();

                cecLost.AndEquals(computersProject.Fields.GetField(Asset.DtsFields.Status), (int)Asset.StatusLifeCycle.Lost);
                cecLost.AndGTE(computersProject.Fields.GetField(Asset.DtsFields.UpdatedDate), onlyIfModifiedSince);

                VNQuery cNeedingUpdateOU = computersProject.Queries.Get(95);
                ConditionExpressionCollection cesOU = cNeedingUpdateOU.ConditionExpressions.Clone();
                cecLost.AppendWithParentheses(cesOU);

                int[] assetIDs = computersProject.Records.GetIDs(cecLost);

                success = OnLostDevices(assetIDs);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return success;
        }



        /// <summary>
        /// Mirrors the tenant's OU paths into the choice table of the Computers Organizational_Unit
        /// field. A missing path is added to the database, and an existing one has its import
        /// timestamp refreshed. Choices for OUs that Google no longer lists are left in place.
        /// </summary>
        public void SyncOUs()
        {
            try
            {
                _importRule.Logger.LogInformation("Starting to synchronize OUs for tenant ID:" + _importRule.TenantID + " at " + DateTime.Now, MqEventLog.EventLogLevel.ExtraLog); 
                OrgunitsResource.ListRequest listReq = _directoryService.Orgunits.List(_importRule.TenantID);
                // Type All returns every OU under the root, not only the top level.
                listReq.Type = OrgunitsResource.ListRequest.TypeEnum.All;
                OrgUnits orgsCollection = listReq.Execute();
                IList<OrgUnit> orgUnits = orgsCollection.OrganizationUnits;

                ChoiceTable cTAssetOUs = _session.Projects.Get(VNProject.ProjTemplate.Computers).Fields.GetField(Asset.DtsFields.Organizational_Unit).ChoiceValues;

                foreach (OrgUnit ou in orgUnits)
                {
                    string path = ou.OrgUnitPath;
                    // Matched on the full OrgUnitPath text.
                    ChoiceValue cho = cTAssetOUs.GetChoice(path);

                    if (cho == null)
                    {
                        cTAssetOUs.AddChoiceToDB(path);
                    }
                    else
                    {
                        cho.SetImportedTS(cTAssetOUs); //Update the TS and save it if not the same
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }


        

        




        //Create assets in the system that do not exist coming from Google
        public void ReconcileGoogleDevicesWithVZAssets()
        {
            try
            {
                // Reconciles Google devices with local assets: existing assets are reconciled and
                // linked to Google, missing ones are added, and no detailed report is produced.
                GoogleAssetImporter integration = new GoogleAssetImporter(_directoryService, _session, _importRule);
                GoogleAssetImporter.ReconciliationParams p = new GoogleAssetImporter.ReconciliationParams();
                p.ReconcileExistingAssets = true;
                p.LinkAssetWithGoogle = true;
                p.ReportDetails = false;

                integration.ReconcileAndAddIfMissing(p);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }



        //If the asset has changes in all properties and not only select ones do a deep sync and return true as well
        public bool UpdateDeviceInGoogle(DtsRecord assetRec, bool onlyUpdateIfGoogleValueEmpty, bool checkAssetIsInAllowedQuery)
        {
            // Pushes selected asset fields to the matching Chrome OS device. When
            // onlyUpdateIfGoogleValueEmpty is set, the device is read from Google first so the
            // load step can compare against its values; otherwise a null device goes into
            // GoogleDevice. Returns true only when the update call returns a device.
            bool success = false;

            try
            {
                if (assetRec != null)
                {
                    // Loads only the fields that may be written to Google, plus the serial number
                    // and the external ID.
                    AssetBase asset = new AssetBase(assetRec,
                                                    Asset.DtsFields.Location,
                                                    Asset.DtsFields.Allocated_To_Person,
                                                    Asset.DtsFields.AssetTag,
                                                    Asset.DtsFields.Notes,
                                                    Asset.DtsFields.Primary_User,
                                                    Asset.DtsFields.Top_Console_User,
                                                    Asset.DtsFields.SerialNumber,
                                                    Asset.DtsFields.ExternalID);

                    MqEventLog.LogInformation("Device with Google id:" + asset.ExternalID, MqEventLog.EventLogLevel.ExtraLog);
                    
                    bool allowedToProcess = true;

                    // Callers that already filtered by query 95 pass false to skip this per-record
                    // check.
                    if (checkAssetIsInAllowedQuery)
                    {
                        //Validate that the query that sets if a device can be synchronized is included
                        VNQuery queryAllowSync = assetRec.Project.Queries.Get(95);

                        allowedToProcess = assetRec.InQuery(queryAllowSync);
                    }

                    if (allowedToProcess)
                    {
                        // Falls back to the serial read straight from the record.
                        if (string.IsNullOrEmpty(asset.SerialNumber))
                        {
                            asset.SerialNumber = assetRec.GetFieldValueS(Asset.DtsFields.SerialNumber);
                        }

                        ChromeOsDevice device = null;
                        bool doNotTryAgain = false;

                        if (onlyUpdateIfGoogleValueEmpty)
                        {
                            device = GetDeviceDetailsFromGoogle(asset.SerialNumber, out doNotTryAgain, out _);
                        }

                        // An expired token during the lookup stops this asset. Without a lookup
                        // the flag stays false.
                        if (!doNotTryAgain)
                        {
                            GoogleDevice gDevice = new GoogleDevice(device, _importRule, _session);

                            // LoadFromAsset_ToUpdateInGoogle decides whether there is anything to
                            // send; false means no update call is made.
                            if (
                                gDevice.LoadFromAsset_ToUpdateInGoogle(asset, true, onlyUpdateIfGoogleValueEmpty)
                                )
                            {
                                // Updates by the device ID held in gDevice.Device for the rule's
                                // tenant, and the returned device replaces the one looked up.
                                device = _directoryService.Chromeosdevices.Update(gDevice.Device, _importRule.TenantID, gDevice.Device.DeviceId).Execute();
                                
                                if (device != null)
                                {
                                    success = true;
                                    MqEventLog.LogWarning("Updated Device with Google id:" + asset.ExternalID, MqEventLog.EventLogLevel.ExtraLog);
                                }
                                else
                                {
                                    MqEventLog.LogError("Could not update Device with Google id:" + asset.ExternalID);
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


            return success;
        }



        public void UpdateDevicesInGoogle(bool onlyUpdateIfGoogleValueEmpty, DateTime onlyIfUpdateSince)
        {
            try
            {
                // Pushes fields for every asset of this integration updated since the given time
                // and in query 95, but only when the rule's SyncCustomFields setting equals 1.
                VNProject mainProj = _session.Projects.Get(VNProject.ProjTemplate.Computers);

                //Validate that the trigger for this method in the connection is enabled
                //this configuration item field allows for enabling synchronizations of assets in Google
                if (MqCenUtils.IfNullL(_importRule.DtsRecord.GetFieldValue(ConfigurationItem.DtsFields.SyncCustomFields.ID)) == 1)
                {
                    VNQuery queryAllowSync = mainProj.Queries.Get(95);

                    // Cloned so that the extra integration and update-time conditions do not
                    // change the stored query. Every record then already meets the query, which is
                    // why UpdateDeviceInGoogle is told not to check it again.
                    ConditionExpressionCollection cec = queryAllowSync.ConditionExpressions.Clone();

                    cec.AndEquals(mainProj.Fields.GetField(Asset.DtsFields.IntegrationSource), _importRule.ID);
                    cec.AndGTE(mainProj.Fields.GetField(Asset.DtsFields.UpdatedDate), onlyIfUpdateSince);
                    
                    // Records are enumerated from the condition set. An expired token in one
                    // record does not stop the next, which tries its own lookup.
                    foreach (DtsRecord assetRec in new DtsRecordEnumerator(mainProj, cec))
                    {
                        UpdateDeviceInGoogle(assetRec, onlyUpdateIfGoogleValueEmpty, false);
                    }

                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return;
        }



        /// <summary>
        /// Returns the users matched by an email clause, each serialized for display and separated
        /// by blank lines. Only the first response page is read, and failures give an empty or
        /// partial string.
        /// </summary>
        public string GetUserDetailsFromGoogle(string emailPartialMatch)
        {
            string response = "";

            try
            {
                MqEventLog.LogInformation("Getting user with email: " + emailPartialMatch + " from the integrationID ID:" + _importRule.ID, MqEventLog.EventLogLevel.ExtraLog);
                ImportProcessParameters parameters = new ImportProcessParameters();
                // Routes the email into the email= clause that GetUsersRequest builds.
                parameters.ImportItemOnly = emailPartialMatch;

                bool doNotTryAgain;
                Users users = ExecuteRequest(GetUsersRequest("", parameters, UsersResource.ListRequest.ProjectionEnum.Full), _importRule, out doNotTryAgain);

                if (users != null)
                {
                    foreach (User user in users.UsersValue)
                    {
                        response += VNString.JSON_Serialize_ForDisplay(user) + "\n\n";
                    }
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return response;
        }


        /// <summary>
        /// Builds a user list request for the tenant with admin view, 100 users per page, ordered
        /// by email. The query joins the rule's Filter field, isArchived=false, an optional
        /// orgUnitPath clause and an optional email clause, separated by spaces. Example: with no
        /// rule filter, an OU of "/Staff/" and no email, it is "isArchived=false orgUnitPath="
        /// followed by /Staff as quoted by VNString.SurroundSingleQuote.
        /// </summary>
        UsersResource.ListRequest GetUsersRequest(string forOrgUnit, ImportProcessParameters parameters, UsersResource.ListRequest.ProjectionEnum projection)
        {
            UsersResource.ListRequest listReq = null;

            string filter = "";
            string sMessage = System.DateTime.Now + ": Querying users from the Google tenant:" + _importRule.TenantID;

            try
            {
                listReq = _directoryService.Users.List();
                listReq.ViewType = UsersResource.ListRequest.ViewTypeEnum.AdminView;
                listReq.Customer = _importRule.TenantID;
                listReq.MaxResults = 100;

                //Still does ot have FULL, maybe because of this? https://stackoverflow.com/questions/46148225/nullssn-and-email-address
                listReq.OrderBy = UsersResource.ListRequest.OrderByEnum.Email;
                listReq.Projection = projection; //BASIC = defaul=only set of properties

                //filter
                filter = _importRule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.Filter);

                if (!string.IsNullOrEmpty(filter))
                {
                    filter += " ";
                }

                filter += "isArchived=false"; //this can be overwritten by the filter field

                if (!string.IsNullOrWhiteSpace(forOrgUnit))
                {
                    // Only trailing slashes are removed, so the leading slash stays, unlike the
                    // device requests, which trim both ends.
                    forOrgUnit = forOrgUnit.TrimEnd('/');
                    filter += " orgUnitPath=" + VNString.SurroundSingleQuote(forOrgUnit);
                }

                if(!string.IsNullOrEmpty(parameters.ImportItemOnly))
                {
                    filter += " email=" + parameters.ImportItemOnly;
                }

                listReq.Query = filter;

                sMessage += ", With the query for Google: '" + filter + "'  (Times are UTC). Other filters might be applied after on the VIZOR side.";
                _importRule.Logger.LogInformation(sMessage, MqEventLog.EventLogLevel.Information);

            }
            catch (System.Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            // Null if List throws; otherwise the request as configured so far.
            return listReq;
        }

        /// <summary>
        /// Collects every user returned for an OU as "email,OU path" lines, following pages through
        /// ExecuteRequest. With reconcileUpdateVZ, each user is also matched against local
        /// accounts. full selects the Full projection instead of Basic.
        /// </summary>
        public string GetUsersInOUandChildOUs(string ou, bool reconcileUpdateVZ, bool full = false)
        {
            string response = "";

            try
            {
                MqEventLog.LogInformation("Getting users in OU: " + ou + " from the integrationID ID:" + _importRule.ID, MqEventLog.EventLogLevel.ExtraLog);
                // Default parameters add no email clause.
                ImportProcessParameters parameters = new ImportProcessParameters();
                UsersResource.ListRequest.ProjectionEnum projection = UsersResource.ListRequest.ProjectionEnum.Basic;
                if(full)
                {
                    projection = UsersResource.ListRequest.ProjectionEnum.Full;
                }
                                    
                UsersResource.ListRequest req = GetUsersRequest(ou, parameters, projection);
                
                bool doNotTryAgain;
                Users users = ExecuteRequest(req, _importRule, out doNotTryAgain);
                int iPage = 1;

                // The loop ends on a null response, whether from exhausted retries or a
                // non-retryable error, or after the last page.
                while (users != null)
                {
                    foreach (User user in users.UsersValue)
                    {
                        // Example: a user whose OU path is /Staff produces the primary email, a
                        // comma, /Staff and a newline.
                        response += user.PrimaryEmail + "," + user.OrgUnitPath + Environment.NewLine;

                        if (reconcileUpdateVZ)
                        {
                            ReconcileUser_AddIfMissing(user);
                        }
                    }

                    if (!string.IsNullOrEmpty(users.NextPageToken))
                    {
                        _importRule.Logger.LogInformation(System.DateTime.Now + ": Finish synchronizing page " + iPage + ". There are more users to sync.", MqEventLog.EventLogLevel.Information);
                        req.PageToken = users.NextPageToken;
                        users = ExecuteRequest(req, _importRule, out doNotTryAgain);
                    }
                    else
                    {
                        _importRule.Logger.LogInformation(System.DateTime.Now + ": Finish synchronizing page " + iPage + ". No more users", MqEventLog.EventLogLevel.Information);
                        users = null;
                        break;
                    }
                    
                    iPage++;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return response;
        }

        /// <summary>
        /// Aligns one Google user with the local account found by primary email. A differing OU
        /// overwrites the local Organizational_Unit, and a missing account is imported through
        /// GoogleUserImporter.SyncOneUser.
        /// </summary>
        private void ReconcileUser_AddIfMissing(User gUser)
        {
            try
            {
                string log = "";
                if (_importRule.Logger.ExtraLogging)
                {
                    log += "Verifying if Google user " + gUser.PrimaryEmail + " exists in VZ ";
                }

                UserAccount vzUser = _session.UserAccounts.FirstWithEmail(gUser.PrimaryEmail);

                if (vzUser != null)
                {
                    string vzUserOU = vzUser.DtsRecUser.GetFieldValueS(UserAccount.DtsFields.Organizational_Unit);
                    // An exact, case-sensitive string comparison, unlike the device OU check.
                    if(gUser.OrgUnitPath == vzUserOU)
                    {
                        if (_importRule.Logger.ExtraLogging)
                        {
                            log += "...user exists and has the same OU";
                        }
                    }
                    else
                    {
                        log += "...user exists but the OU in Google is " + gUser.OrgUnitPath + " and in VZ is " + vzUserOU;
                        vzUser.DtsRecUser.UpdateField(UserAccount.DtsFields.Organizational_Unit, gUser.OrgUnitPath);
                    }
                }
                else
                {
                    log += "...user does not exist and will add it to VZ.";
                    GoogleUserImporter googleUserImporter = new GoogleUserImporter(_directoryService, _session, _importRule);
                    googleUserImporter.SyncOneUser(gUser);
                }

                // Written at Information level every time, even when extra logging is off and the
                // text is empty.
                _importRule.Logger.LogInformation(log, MqEventLog.EventLogLevel.Information);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Reconciles users for each external OU mapped on the rule, committing the log under
        /// GoogleUserImporter.LOG_NUMBER after each OU.
        /// </summary>
        public void ReconcileUsersFromOUsAndChildren()
        {
            try
            {
                IEnumerable<string> OUs = _importRule.MappedGroups.GetExternalOUs();

                if(OUs != null)
                {
                    foreach(string OU in OUs)
                    {
                        _importRule.Logger.LogInformation(System.DateTime.Now + ": Reconciling all users from the OU and children OUs: " + OU, MqEventLog.EventLogLevel.Information);
                        GetUsersInOUandChildOUs(OU, true, false);
                        _importRule.CommitLog(GoogleUserImporter.LOG_NUMBER);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }


        /// <summary>
        /// Public entry with BASIC projection. The parameter array is handed unchanged to every
        /// callback call.
        /// </summary>
        public void ExecuteForEachDeviceInOU(string orgUnit, Action<GoogleDevice, string[]> callBack, params string[] parameter)
        {
            ExecuteForEachDeviceInOU(orgUnit, ChromeosdevicesResource.ListRequest.ProjectionEnum.BASIC, callBack, parameter);
        }


        /// <summary>
        /// Calls callBack once per device in the OU, child OUs included, each wrapped in a
        /// GoogleDevice with this rule and session. Pages are fetched with direct Execute calls, so
        /// there are no retries, and an exception from Google or from a callback ends the whole
        /// walk.
        /// </summary>
        private void ExecuteForEachDeviceInOU(string orgUnit, ChromeosdevicesResource.ListRequest.ProjectionEnum projection, Action<GoogleDevice, string[]> callBack, params string[] parameter)
        {
            try
            {
                if (_directoryService != null)
                {
                    ChromeosdevicesResource.ListRequest listReq = GetDevicesRequest(orgUnit, projection);

                    ChromeOsDevices cDevices = listReq.Execute();
                    IList<ChromeOsDevice> cDevicesPage = cDevices.Chromeosdevices;

                    while (cDevicesPage != null)
                    {
                        foreach (ChromeOsDevice cDev in cDevicesPage)
                        {
                            GoogleDevice chDev = new GoogleDevice(cDev, this.ImportRule, _session);
                            callBack(chDev, parameter);
                        }

                        if (!string.IsNullOrEmpty(cDevices.NextPageToken))
                        {
                            listReq.PageToken = cDevices.NextPageToken;
                            cDevices = listReq.Execute();
                            cDevicesPage = cDevices.Chromeosdevices;
                        }
                        else
                        {
                            cDevicesPage = null;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }



        /// <summary>
        /// Re-checks this integration's State 1 assets that have not imported recently, 100 at a
        /// time, asking Google about each one. A device that is found refreshes the asset's
        /// Last_Imported_Date. A device missing from a Google answer is flagged as not seen
        /// recently.
        /// </summary>
        public void VerifyIfNotSyncedAssetsExistInGoogle()
        {
            try
            {
                // A six-day window used only for the total in the log text; the batch query itself
                // uses four days.
                DateTime sixDaysAgo = DateTime.Today.AddDays(-6);

                VNProject mainProj = _session.Projects.Get(VNProject.ProjTemplate.Computers);
                int iTotalProcessed = _importRule.CountImportedSince_Assets(mainProj, sixDaysAgo);

                //Process it 100 at a time until it returns a smaller number
                int[] fewAssets = GetNotSyncedRecentlyAssets(100, 0);

                // Counts batches for the cap of 100000 cycles below.
                int iRecurseCount = 0;
                bool doNotTryAgain = false;
                while (fewAssets != null && fewAssets.Count() > 0)
                {
                    // Size of the batch being processed, compared with the next batch to decide
                    // when to stop.
                    int prevTotalAssets = fewAssets.Count();
                    iRecurseCount++; //To validate if this recursive functions is failing
                    string log = "Verifying if " + fewAssets.Count() + " assets that have not synced with Google still exist. Out of a possible total to verify of:" + iTotalProcessed + " . Cycles so far: " + iRecurseCount;
                    
                    foreach (int assetID in fewAssets)
                    {                        
                        // Each call appends its result to the batch log through ref.
                        VerifyIfOneNotSyncedAssetsExistInGoogle(assetID, ref log, out doNotTryAgain);

                        // An expired token stops the batch, and the check after fetching the next
                        // batch then leaves the outer loop.
                        if (doNotTryAgain)
                        {
                            break;
                        }
                    }

                    // The next batch is read again from the database, after the last asset of this
                    // one: a flagged asset keeps its old Last_Imported_Date and still meets the
                    // query, so the same top 100 would come back.
                    fewAssets = GetNotSyncedRecentlyAssets(100, fewAssets.Last());

                    int currentTotalAssets = 0; 
                    if(fewAssets != null)
                    {
                        currentTotalAssets = fewAssets.Count();
                    }
                                        
                    // One log entry per batch, written after the next batch has been fetched.
                    MqEventLog.LogInformation(log, MqEventLog.EventLogLevel.Information);

                    // The loop stops early when a batch comes back smaller than the page size and
                    // no smaller than the previous batch. The cycle cap and the token flag are the
                    // other ways out.
                    if (doNotTryAgain || iRecurseCount > 100000 || (currentTotalAssets < 100 && (currentTotalAssets == prevTotalAssets)) )
                    {
                        //if we are dealing with 14K assets without being able to process them, then it is better to stop and check manually.
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Returns up to topN IDs greater than afterID, in ascending order, among this
        /// integration's State 1 assets last imported on or before four days ago at midnight.
        /// Returns null on failure, which ends the caller's loop.
        /// </summary>
        private int[] GetNotSyncedRecentlyAssets(int topN, int afterID)
        {
            int[] fewAssets = null;
            try
            {
                //This leverages the following VZ query:Assets: Not Synced With 3rd Party ========

                VNProject mainProj = _session.Projects.Get(VNProject.ProjTemplate.Computers);
                // Midnight four days before today.
                DateTime olderThanDate = DateTime.Today.AddDays(-4);
                //changed from 6 to 4, because I was not querying the assets that did not sync from prev
                //Just changed conditions a little, I was using Not_Seen_Recently in the VZ query


                ConditionExpressionCollection cec = new ConditionExpressionCollection();
                cec.AndEquals(mainProj.Fields.GetField(Asset.DtsFields.IntegrationSource), _importRule.ID);
                cec.AndEquals(mainProj.Fields.GetField(Asset.DtsFields.State), 1);
                // Assets after afterID from this integration with State 1 whose last import is on
                // or before four days before today are treated as not synced recently. The cutoff
                // is midnight, so on the 10th it is the 6th at 00:00.
                cec.AndLTE(mainProj.Fields.GetField(Asset.DtsFields.Last_Imported_Date), olderThanDate);
                // All matching IDs are fetched on every call and cut in memory: with matches 5,
                // 12, 40 and 77, an afterID of 12 and a topN of 2 yield 40 and 77.
                fewAssets = mainProj.Records.GetIDs(cec).Where(id => id > afterID).OrderBy(id => id).Take(topN).ToArray();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return fewAssets;
        }

        /// <summary>
        /// If cannot provide a valid answer the asset does not get updated, this way it will be processed passes. For instance the token expired or not enough quota for the api.
        /// </summary>
        /// <param name="assetID"></param>
        /// <param name="log"></param>
        /// <param name="doNotTryAgain"></param>
        private void VerifyIfOneNotSyncedAssetsExistInGoogle(int assetID, ref string log, out bool doNotTryAgain)
        {
            // Reset first, so an early exception leaves it false.
            doNotTryAgain = false;

            try
            {
                VNProject mainProj = _session.Projects.Get(VNProject.ProjTemplate.Computers);
                // A missing record makes the next step throw, which is logged and leaves the asset
                // untouched.
                DtsRecord assetRec = mainProj.Records.GetRecord(assetID);


                ChromeOsDevice device = GetDeviceDetailsFromGoogle(assetRec.GetFieldValueS(Asset.DtsFields.SerialNumber), out doNotTryAgain, out bool answered);

                if (device != null)
                {
                    log += "\nAsset [" + device.SerialNumber + "] (ID in VIZOR: " + assetID + ") ";

                    // A device with no last sync time compares as the earliest possible value.
                    DateTimeOffset lastSyncWithGoogle = device.LastSyncDateTimeOffset ?? DateTimeOffset.MinValue;
                    // Converted to UTC so the comparison with Google's offset time refers to the
                    // same instant; a DateTime of Utc kind converts to an offset of zero.
                    DateTime lastSyncWithVZ = assetRec.GetFieldValueD(Asset.DtsFields.Last_Imported_Date).ToUniversalTime();

                    // The two branches differ only in their log text, and both fall through to the
                    // date update.
                    if (lastSyncWithGoogle <= lastSyncWithVZ)
                    {
                        log += " Last Sync'ed with Google: " + lastSyncWithGoogle + "; Last Sync'ed with VZ: " + lastSyncWithVZ + ". It is correct that it has not sync'ed with VZ since it has not changed. Will reset the Last Imported Date in VZ to know it's active";
                    }
                    else
                    {
                        log += " Last Sync'ed with Google: " + lastSyncWithGoogle + "; Last Sync'ed with VZ: " + lastSyncWithVZ + ". ??? check further.";
                    }

                    //Assume VZ is wrong in those cases, because this is the way
                    assetRec.UpdateField(Asset.DtsFields.Last_Imported_Date, DateTime.Now);
                }
                else if (answered)
                {
                    log += " does not exist in Google. Setting to Not seen recently.";
                    // Only a device that Google answered without is flagged. If the lookup fails or
                    // the token has expired, the asset is left as it is.
                    assetRec.UpdateField(Asset.DtsFields.NeedsAttention_NotSeenRecently, 1);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

    }
}
