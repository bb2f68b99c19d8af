/*
 * Exposes MVC actions that look up, create, update, delete and confirm records in projects opened
 * through a per-request web session, with most of the asset handling limited to projects whose
 * template is Resources. Almost every action follows the same sequence: get the session from
 * WebSessionProxy, open the project by name, ID or template, act on its records, then call
 * WebSessionProxy.OnEndRequest. Errors are caught inside each action, logged through MqEventLog
 * and reported as a failed OperationResult, a zero ID, an empty string or a redirect, so callers
 * do not see an HTTP error. Private helpers handle the lookup rules for FindFirst, bulk asset
 * creation for AddMultiple, and building a record's XML from a view's SQL and template for
 * GetData. DeviceMonitor is the one action that opens and closes its own session from a logon info
 * file.
 */
using Entities.Common;
using MqCenCore;
using MqUtilsNET;
using ServiceCensusCore.RequestEntities;
using ServiceCensusCore.RequestResponseEntities;
using ServiceCensusCore.RequestResponseEntities.ResponseEntities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security;
using System.Web;
using System.Web.Mvc;
using CyneZo;

using ResourcesEntities = Entities;
using DTSRecordAdd = Entities.Common.DtsRecordAdd;
using DTSRecordsRequest = Entities.Common.DTSRecordsRequest;
using MqCenUtils = MqUtilsNET.MqCenUtils;

namespace ServiceCensusCore.Controllers
{
    /// <summary>
    /// Each action catches its own exceptions and encodes failure in its return value, so a caller
    /// must check the returned Result flag, ErrorCodes, ID or redirect target rather than the HTTP
    /// status.
    /// </summary>
    public class ServiceCoreController : Controller
	{
		/// <summary>
		/// There were issue seen when doing large exports.
		/// </summary>
        private const int MAX_RECORDS_LIST = 500;

        /// <summary>
        /// Created per controller instance and used only by UpdateFields, which calls Start, then
        /// Stop and Finish once the update has either completed or been caught.
        /// </summary>
        private Profiler _profiler;

        public ServiceCoreController()
        {
            _profiler = new Profiler();
        }

		#region Controller Methods
		/// <summary>
		/// Convenience method providing easy calling of Find Records By Location
		/// </summary>
		/// <param name="request">A populated instance of Entities.Request.FindIdRequest</param>
		/// <returns>JSON object or List of Id's (operation details and statuses)</returns>
		[HttpPost, Route("Resources/FindRecordsByLocation")]
        public ActionResult FindRecordsByLocation(ResourcesEntities.Request.FindIdRequest request)
        {
            // Starts as an empty result. It is only replaced when the request validates and the
            // project uses the Resources template, so other projects get this default object back.
            var result = new ResourcesEntities.Common.OperationResult<ResourcesEntities.Response.FindIdResponse>();
            var dicObject = new Dictionary<string, string>();
            try
            {
                // Validate is called again in the else branch to get its Messages, so it is
                // evaluated twice for an invalid request.
                if (request.Validate().IsOk)
                {
                    var sess = WebSessionProxy.Get(Request);

                    var proj = sess.OpenProject(request.ProjectName);

                    // Despite its name, this collection holds the values written to each found
                    // record, not search criteria.
                    var searchValues = new FieldValueCollection(proj);
                    // Only Resources projects are searched and stamped. For any other template the
                    // session is still ended, but result stays as constructed.
                    if(proj.TemplateID == VNProject.ProjTemplate.Resources)
                    {
                        // Every record the finder returns gets LastAudit set to the current server
                        // time. For example, three IDs produce three separate record updates
                        // carrying the same timestamp.
                        searchValues.Add(Asset.DtsFields.LastAudit, DateTime.Now);
                        var issueFinder = new VNIssueFinder(sess, proj);
                        // The finder's result replaces the local one, so its Data.IdCollection
                        // drives the loop below and its Result and ErrorCodes are what the caller
                        // receives.
                        result = issueFinder.FindRecordByLocation(request);
                        foreach (var item in result.Data.IdCollection)
                        {
                            // Each item is converted with MqCenUtils.IfNullL before the record is
                            // fetched, and the LastAudit collection is then applied through that
                            // record's Update.
                            var rec = proj.Records.GetRecord(MqCenUtils.IfNullL(item), false);
                            rec.Update(searchValues);
                        }
                    }

                    // Reached only on the valid-request path. A failed validation or an exception
                    // returns without ending the session request.
                    WebSessionProxy.OnEndRequest(Request);
                }
                else
                {
                    result.Result = false;
                    // Validation messages are wrapped in a GENERIC error code, and Result is set
                    // to false explicitly.
                    result.ErrorCodes = Entities.Common.HelpersTools.GetErrorCode(
                        Entities.Common.ErrorId.GENERIC, request.Validate().Messages);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and only its message goes back to the caller, under the
                // GENERIC error ID.
                MqEventLog.LogError(ex);
                result.Result = false;
                result.ErrorCodes = Entities.Common.HelpersTools.GetErrorCode(
                    Entities.Common.ErrorId.GENERIC, ex.Message);
            }
            // The result is serialized as JSON, with GET responses permitted by
            // JsonRequestBehavior.AllowGet.
            return Json(result, JsonRequestBehavior.AllowGet);
        }

		/// <summary>
		/// Finds the ID of the project record with the specified criteria.
		/// </summary>
        [HttpPost]
        public ActionResult GetID(string project, FindDtsRecordRequest request)
        {
            // Data holds the ID that Records.GetID returns. It is only meaningful when Result is
            // true.
            var result = new OperationResult<int>();
            try
            {
                var sess = WebSessionProxy.Get(Request);
                var proj = sess.OpenProject(project);
                // The view, search fields, match key and extra WHERE text are passed straight
                // through from the request. The project name comes from a separate parameter
                // rather than from the request.
                var id = proj.Records.GetID(request.ViewID, request.SearchInFields, request.MatchKey, request.AdditionalWhere);

                // Result is set true whenever GetID returns without throwing. A lookup that
                // returns a "not found" value is still reported as a success carrying that value.
                result.Result = true;
                result.Data = id;
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                result.Result = false;
                result.ErrorCodes = Entities.Common.HelpersTools.GetErrorCode(Entities.Common.ErrorId.GENERIC, ex.Message);
            }

            // Unlike FindRecordsByLocation, this returns JSON without AllowGet, which fits its
            // POST-only attribute.
            return Json(result);
        }

        /// <summary>
		/// Updates a single or multiple records with FieldValues received in request                    
		/// </summary>
		/// <param name="request">populated instance of type DTSRecordsRequest</param>
		/// <returns>JSON object : UpdateFields (Ok/Exception generated)</returns>
        [HttpPost]
        public string UpdateFields(DTSRecordsRequest request)
        {
            // The label passed to Start identifies this action in the profiler's output.
            _profiler.Start("ServiceCoreController.UpdateFields");
            var result = new OperationResult<string>();
            try
            {
                // Result starts true. It is only turned false by a single-record update message, a
                // missing record or an exception.
                result.Result = true;
                // The full request is logged as JSON at the high log level. When the current level
                // is All it is logged a second time below.
                MqEventLog.LogInformation("Updating records with request:" + VNString.JSON_Serialize(request), MqEventLog.EventLogLevel.logEventLogLevelHigh);
                var sess = WebSessionProxy.Get(Request);
                var proj = sess.OpenProject(request.ProjectID);
                // The collection comes from the project, and the request's FieldValues are added
                // to it before any update is attempted.
                var fieldValueCol = proj.FieldValuesToSave();
                if (MqEventLog.CurrentLogLevel == MqEventLog.EventLogLevel.All)
                {
                    MqEventLog.LogInformation("Request:" + VNString.JSON_Serialize(request), MqEventLog.EventLogLevel.logEventLogLevelHigh);
                }
				fieldValueCol.Add(request.FieldValues); //must do the add before the re-evaluation			

                // Exactly one ID takes the per-record path, which reports errors. Zero or several
                // IDs take the bulk path instead.
                if (request.RecordIDs.Count == 1)
                {
                    var record = proj.Records.GetRecord(request.RecordIDs[0]);
                    if (record != null)
                    {
                        UpdatableDtsRecord.UpdateResults updateResults;
                        // CheckFieldsChangedBeforeSaving is turned on only for the single-record
                        // path. The bulk update below is called without update parameters.
                        var uParams = new UpdatableDtsRecord.UpdateParams { CheckFieldsChangedBeforeSaving = true };
						record.Update(fieldValueCol, uParams, out updateResults);
                        // A non-empty Message from the update is treated as failure. The same text
                        // is copied into ErrorMessage, Key and KeyName of a RECORD_UPDATE_FAILED
                        // code.
                        if (updateResults != null && !string.IsNullOrEmpty(updateResults.Message))
                        {
                            result.Result = false;
                            result.ErrorCodes = new[] { new ErrorCode { ErrorId = ErrorId.RECORD_UPDATE_FAILED, ErrorMessage = updateResults.Message, Key = updateResults.Message, KeyName = updateResults.Message } };
                        }
                    }
                    else
                    {
                        // A null record is reported as NOT_FOUND, with "Undefined" in every text
                        // field, so the missing ID is not echoed back.
                        result.Result = false;
                        result.ErrorCodes = new[] { new ErrorCode { ErrorId = ErrorId.NOT_FOUND, ErrorMessage = "Undefined", Key = "Undefined", KeyName = "Undefined" } };
                    }
                }
                else
                {
                    // The bulk update's outcome is not inspected, so Result stays true unless it
                    // throws. An empty ID list also lands here, as an empty array.
                    proj.Records.Update(request.RecordIDs.ToArray(), fieldValueCol);
                }

                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                result.Result = false;
                result.ErrorCodes = Entities.Common.HelpersTools.GetErrorCode(
                    Entities.Common.ErrorId.RECORD_UPDATE_FAILED, ex.Message);
            }
            // Stop and Finish run after the try/catch, so the timing is recorded whether the
            // update succeeded or was caught as an exception.
            _profiler.Stop();
            _profiler.Finish();
            // The OperationResult is returned as a JSON string rather than a JsonResult, so the
            // action's declared return type is string.
            return VNString.JSON_Serialize(result);
        }

        /// <summary>
        /// Adds a record to the project
        /// </summary>
        /// <param name="project">The project name</param>
        /// <param name="request">populated instance of type DtsRecordAdd</param>
        /// <returns>The ID of the new record (0 on failure)</returns>
        [HttpPost]
        public int Add(string project, DTSRecordAdd request)
        {
            // Zero is returned on every failure path: no session, no project, a missing asset type
            // or allocated-to person, an allocation that returns zero, or an exception.
            int result = 0;
            try
            {
                MqEventLog.LogInformation("In Add, proj =" + project + ". Request: " + VNString.JSON_Serialize(request), MqEventLog.EventLogLevel.logEventLogLevelMinimum);
                var sess = WebSessionProxy.Get(Request);
                if (sess != null)
                {
                    var proj = sess.OpenProject(project);
                    if (proj != null)
                    {
                        var fieldValues = proj.FieldValuesToSave();                        
                        // Request values are merged into the project's save collection first, so
                        // the Resources checks below read the caller's values.
                        fieldValues.Add(request.FieldValues);

                        // Resources projects never call Records.Create here. They need both
                        // AssetType and Allocated_To_Person, and they go through AssetAllocator
                        // instead.
                        if(proj.TemplateID == VNProject.ProjTemplate.Resources)
                        {
                            var assetTypeField = fieldValues.Get(Asset.DtsFields.AssetType);
                            var allocatedToField = fieldValues.Get(Asset.DtsFields.Allocated_To_Person);
                            if (assetTypeField != null)
                            {
                                if (allocatedToField != null)
                                {
                                    var allocator = new AssetAllocator(proj);
                                    string allocationMessage;
                                    // The allocator is given the asset type and person as numeric
                                    // IDs plus a true flag, and returns a record ID. Its message
                                    // is read into allocationMessage but not used afterwards.
                                    result = allocator.AssignBasedOnAllocationRule(assetTypeField.ValueL, allocatedToField.ValueL, true, out allocationMessage);
                                    // Only a positive ID counts as a successful allocation. The
                                    // merged field values are then written onto that record, so
                                    // request values override what allocation set.
                                    if(result>0)
                                    {
                                        var asset = proj.Records.GetRecord(result);
                                        asset.Update(fieldValues);
                                    }
                                }
                                else
                                {
                                    MqEventLog.LogWarning("Add asset failed because there was no allocated to person " + fieldValues.ToStringIDs(false));//Dont print JSON in log (no encoded data)
                                }
                            }
                            else
                            {
                                MqEventLog.LogWarning("Add asset failed because there was no asset type " + fieldValues.ToStringIDs(false));//Dont print JSON in log (no encoded data)
                            }
                        }
                        else
                        {
                            // Any non-Resources template creates the record directly, and the new
                            // ID becomes the return value.
                            result = proj.Records.Create(fieldValues);
                        }
                    }
                    else
                    {
                        MqEventLog.LogWarning("The project is invalid/null");
                    }
                    // OnEndRequest runs whenever a session was obtained, including when the
                    // project was null. It does not run when there was no session.
                    WebSessionProxy.OnEndRequest(Request);
                }
                else
                {
                    MqEventLog.LogWarning("ServiceCore.Add failed to get session");
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return result;
        }


        /// <param name="project"> 'Assets'</param>
        /// <param name="items">AssetItemsRequest <see cref="ServiceCensusCore.RequestEntities.AddAssetItems"/></param>
        [HttpPost]
        public string AddMultiple(string project, AddAssetItems items)
        {
            // Stays as a default result when there is no session or the project is not a Resources
            // project. Only an exception forces Result to false here.
            var result = new OperationResult<AddAssetsResponse>();

            try
            {
                var sess = WebSessionProxy.Get(Request);
                if (sess != null)
                {
                    var proj = sess.OpenProject(project);
                    if (proj.TemplateID == VNProject.ProjTemplate.Resources)
                    {
                        // AddAssets builds the complete result, including per-row errors, and it
                        // replaces the default object.
                        result = AddAssets(proj, items);
                    }
                }
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                result.Result = false;
            }
            return VNString.JSON_Serialize(result);
        }

        /// <param name="assetsProject"><see cref="VNProject"/></param>
        /// <param name="assetItems">AssetItemsRequest <see cref="ServiceCensusCore.RequestEntities.AddAssetItems"/></param>
        private OperationResult<AddAssetsResponse> AddAssets(VNProject assetsProject, AddAssetItems assetItems)
        {
            // Result starts true and flips to false on the first failed row. Errors is created
            // only when a row fails, so it stays null when every row succeeds.
            var rst = new OperationResult<AddAssetsResponse>();
            rst.Data = new AddAssetsResponse();
            rst.Result = true;
            try
            {
                AddAssetConfig config = new AddAssetConfig(assetsProject.Session);
                config.Load();
				// The MultiDtsRecord is built once from the shared values and the unique-field
				// list. Each text row below is turned into its own collection by GetFieldValues.
				MultiDtsRecord multiRecs = new MultiDtsRecord(assetsProject, assetItems.CommonFieldVals, assetItems.UniqueFields);

                // Rows are split on line breaks, with blank lines dropped. For example,
                // "A1\r\nA2\n\nA3" yields three rows, "A1", "A2" and "A3", and each row creates
                // one asset.
                var listRows = assetItems.UniqueFieldVals.Split(new[] { "\n", "\r\n" },
                            StringSplitOptions.RemoveEmptyEntries);

                foreach (var uniqueFieldVals in listRows)
                {
                    var fieldValues = multiRecs.GetFieldValues(uniqueFieldVals);
                    MqEventLog.LogInformation("Call create asset with " + fieldValues.ToStringIDs(false), MqEventLog.EventLogLevel.logEventLogLevelHigh);//Dont print JSON in log. There are no encoded values here
                    string errorMsg;
                    // CreateAsset reports failure through errorMsg. The returned ID is not checked
                    // here.
                    int newAssetID = CreateAsset(fieldValues, assetsProject, out errorMsg);
                    if (errorMsg != "")//If this is the case, a parameter is missing or the asset was not created
                    {
                        rst.Result = false;
                        var failedItem = new AddAssetsResponse.AddAssetResult();
                        failedItem.ErrorMsg = errorMsg;
                        // The failed row's original text is stored with its error, so the caller
                        // can see which input line did not produce an asset.
                        failedItem.FailedVals = uniqueFieldVals;
                        if (rst.Data.Errors == null)
                        {
                            rst.Data.Errors = new List<AddAssetsResponse.AddAssetResult>();
                        }
                        rst.Data.Errors.Add(failedItem);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the loop. Assets created for earlier rows are not removed,
                // and the result is marked false without adding an error entry.
                MqEventLog.LogError(ex);
                rst.Result = false;
            }
            return rst;
        }

        /// <param name="fieldValues">The fieldvalues to try and add</param>
        /// <param name="errorMsg">OUT parameter - error message on failure</param>
        /// <returns>asset ID (0 if failure)</returns>
        private int CreateAsset(FieldValueCollection fieldValues, VNProject assetsProject, out string errorMsg)
        {
            // Zero is returned unless AssetCreator.Create runs. An empty errorMsg is what the
            // caller in AddAssets treats as success.
            int newID = 0;
            errorMsg = "";
            try
            {
                //1. Convert asset type into an ID
                string assetType = fieldValues.GetValueS(Asset.DtsFields.AssetTypeFull);
                MqEventLog.LogInformation("assetType=" + assetType, MqEventLog.EventLogLevel.logEventLogLevelHigh);
                // The text is first matched as a choice of the full asset type field. For example,
                // a name that exists in the choice table becomes its choice ID.
                int iAssetType = assetsProject.Fields.ConvertToChoiceID(Asset.DtsFields.AssetTypeFull, assetType);
                MqEventLog.LogInformation("iAssetType=" + iAssetType, MqEventLog.EventLogLevel.logEventLogLevelHigh);
                // Fallback for callers that send an ID instead of a name. If "15" matches no
                // choice but is numeric, it is used as the asset type ID 15 directly.
                if (iAssetType == ChoiceTable.ID_NotFound && MqCenUtils.IsNumeric(assetType))
                {
                    iAssetType = MqCenUtils.IfNullL(assetType);
                }
                // Zero, negative and not-found values all land in the else branch, so no create is
                // attempted without a positive asset type.
                if (iAssetType > 0)
                {
                    UpdatableDtsRecord.UpdateResults updateResults;
                    var assetCreator = new AssetCreator(assetsProject);
                    newID = assetCreator.Create(iAssetType, fieldValues, out updateResults);
                    // The creator's update message becomes the error text, so any non-empty
                    // message marks the row as failed in AddAssets.
                    errorMsg = updateResults.Message;
                }
                else
                {
                    errorMsg = "No Asset Type found.";
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                // The exception message is returned as the row error, and newID keeps whatever
                // value it held when the exception was thrown.
                errorMsg = ex.Message;
            }
            return newID;
        }

        /// <param name="request">populated instance of type DtsRecordBatchRequest</param>
        /// <returns>JSON object : DeleteBatch</returns>
        [HttpPost]
        public string DeleteBatch(DtsRecordBatchRequest request)
        {
            var result = new OperationResult<string>();
            try
            {
                // Result is true unless Delete reports failure or an exception is caught.
                result.Result = true;
				MqEventLog.LogInformation("ServiceCoreController.DeleteBatch, Deleting records from Project:" + request.Project + "\n Deleted by user:" + request.UserID + "\nRecords to delete:" + request.RecordIDs, MqEventLog.EventLogLevel.logEventLogLevelHigh);
                var sess = WebSessionProxy.Get(Request);
                var proj = sess.OpenProject(request.Project);

                var errors = new List<string>();

                // Delete returns false on failure and fills the errors list passed by ref. Each
                // message is then turned into a GENERIC error code.
                if (!proj.Records.Delete(request.RecordIDs, ref errors))
                {
                    result.Result = false;
                    foreach (var item in errors)
                    {
                        result.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.GENERIC, item);
                    }
                }

                // Runs after the delete whether or not it succeeded, but not after an exception.
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                result.Result = false;
                result.ErrorCodes = Entities.Common.HelpersTools.GetErrorCode(
                    Entities.Common.ErrorId.GENERIC, ex.Message);

            }
            return VNString.JSON_Serialize(result);
        }

        /// <param name="request">populated instance of type DtsRecordBatchRequest</param>
        /// <returns>The operation result</returns>
        [HttpPost]
        public OperationResult<string> UserConfirmation(DtsRecordBatchRequest request)
        {
            // Result is only set true for Resources projects. Other templates return the result as
            // constructed, without error codes.
            var rst = new OperationResult<string>();
            try
            {
                MqEventLog.LogInformation("ServiceCoreController.UserConfirmation, Confirming records of Project:" + request.Project + " by user:" + request.UserID + "\nRecords to confirm:" + request.RecordIDs, MqEventLog.EventLogLevel.logEventLogLevelHigh);
                var sess = WebSessionProxy.Get(Request);
                var proj = sess.OpenProject(request.Project);
                if (proj.TemplateID == VNProject.ProjTemplate.Resources)
                {
                    // Both LastAudit and User_Confirmation get the current time. Each is read from
                    // DateTime.Now separately, so they can differ by a few ticks.
                    var confirmValues = new FieldValueCollection(proj);
                    confirmValues.Add(Asset.DtsFields.LastAudit, DateTime.Now);
                    confirmValues.Add(Asset.DtsFields.User_Confirmation, DateTime.Now);
                    // All requested records get the same two values in one bulk update, and no
                    // per-record outcome is checked.
                    proj.Records.Update(request.RecordIDs, confirmValues);
                    rst.Result = true;
                }

                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                rst.Result = false;
                rst.ErrorCodes = Entities.Common.HelpersTools.GetErrorCode(
                    Entities.Common.ErrorId.GENERIC, ex.Message);
            }
            return rst;
        }

		/// <summary>
		/// Called by mail when accepting an asset
		/// </summary>
		/// <param name="RequestComplete">The generated ID for the mail.</param>
		/// <returns>Redirects to appropriate site please.</returns>
        [HttpGet]
        [AllowAnonymous]
        public ActionResult AcceptAsset(string RequestComplete)
        {
            // Defaults to the error page, so any path that does not reach exactly one updated row
            // redirects there.
            var stdResponse = new StandardResponse { Result = false, Redirect = "/connect/Error.html", Message = "Sorry Something went wrong." };
            try
            {
                var sess = WebSessionProxy.Get(Request);
                if (sess != null)
                {
                    //We also need to know which project we are dealing with
                    var proj = sess.Projects.Get(VNProject.ProjTemplate.Resources);
                    // Selects nID from tblDts where UIDAcceptAsset equals the value from the link,
                    // and runs it against the SQLServer_Web data store of the Resources project.
                    var stmt = new SQLStatementBuilder();
                    stmt.Select("nID", "tblDts");
                    stmt.AddEqualCondition(Asset.DtsFields.UIDAcceptAsset, RequestComplete);
                    var dataSet = proj.VNDataStores.Get(VNDataStore.DataStoreType.SQLServer_Web).ExecuteQuery(stmt);
                    var rowsUpdated = 0;
                    // Only the first returned row is used. A null data set, no tables or no rows
                    // leave rowsUpdated at zero.
                    if (dataSet != null && dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0)
                    {
                        var row = dataSet.Tables[0].Rows[0];
                        var dataID = VNDataRow.GetL(row, Asset.DtsFields.ID.Name);
                        // A non-positive ID read from the row skips the update entirely.
                        if (dataID > 0)
                        {
                            stmt = new SQLStatementBuilder();
                            // Sets User_Confirmation to now and clears UIDAcceptAsset in the same
                            // statement. Once cleared, the same value no longer matches this row
                            // in the lookup above.
                            stmt.Start_Update("tblDts");
                            stmt.AddUpdateSet(Asset.DtsFields.User_Confirmation.Name, DateTime.Now);
                            stmt.AddUpdateSetToNull(Asset.DtsFields.UIDAcceptAsset.Name);
                            stmt.AddEqualCondition(Asset.DtsFields.ID, dataID);
                            rowsUpdated = proj.DataStore(VNDataStore.DataStoreType.SQLServer_Web).ExecuteNonQuery(stmt);
                        }
                    }
                    // Success needs exactly one affected row. Zero rows, or any other count, keeps
                    // the error redirect.
                    if (rowsUpdated == 1)
                    {
                        stdResponse.Result = true;
                        stdResponse.Message = "All Good";
                        stdResponse.Redirect = "/Good";
                    }
                }
                else
                {
                    stdResponse.Message = "Failed to open session";
                    MqEventLog.LogWarning("VNChoicesController.GetSQL - Failed to open session");
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.logEventLogLevelHigh);
            }
            // Always answers with a redirect, including after an exception, using whichever target
            // stdResponse holds at that point.
            return Redirect(stdResponse.Redirect);
        }


        #region GetList
        /// <summary>
        /// Returns list of data according to a global query and layout
        /// </summary>
        /// <param name="project">Project populated's name</param>
        /// <param name="request">The query, layout and sort to use</param>
        /// <returns>The list as JSON</returns>
        [HttpGet, Authorize]
        public ActionResult GetList(string project, GetListRequest request)
        {
            // Stays empty when the project is null or the query ID does not exist, so the caller
            // receives an empty body rather than an error.
            var result = "";
            try
            {
                MqEventLog.LogInformation("Getting list for Project:" + project + "\nRequest:" + request.ToString(), MqEventLog.EventLogLevel.logEventLogLevelHigh);
                var sess = WebSessionProxy.Get(Request);
                var proj = sess.OpenProject(project);
                if (proj != null && proj.Queries.Exists(request.QueryID))
                {
                    var listInfo = new DataListInfo(proj, request.QueryID, request.LayoutID, request.SortID);
                    // A FieldTemplate of zero leaves the list's default column naming. Any other
                    // value is cast to FieldAliasTemplateEnum without a range check.
                    if (request.FieldTemplate != 0)
                    {
                        listInfo.FieldColumnsTemplate = (MqQueryEngine.FieldAliasTemplateEnum)request.FieldTemplate;
                    }
                    // Every list is capped at MAX_RECORDS_LIST rows. For example, a query matching
                    // 2,000 records returns only 500.
                    listInfo.TopN = MAX_RECORDS_LIST;
                    result = proj.Records.GetJSON(listInfo);
                }
                    WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                // On an exception the raw exception message is returned as the response body, not
                // as JSON.
                result = ex.Message;
            }
            return Content(result);
        }

        #endregion

        #region GetByMatchKey or Id


        [HttpGet]
        public ActionResult FindFirstUserInput(string project, string matchKey)
        {
            // Only MatchKey is set, so FindFirst's template-specific default search fields apply.
            var request = new FindDtsRecordRequest();
            request.MatchKey = matchKey;
            return FindFirst(project, request);
        }

        /// <summary>
        /// Convenience method providing easy calling of FindFirst
        /// </summary>
        /// <param name="project">The project name to search</param>
        /// <param name="id">The id of the record</param>
        /// <returns>JSON object (operation details and statuses)</returns>
        [NonAction]
        public ActionResult Get(string project, string id)
        {
            // NonAction keeps this overload from being routed. It searches the match key only in
            // field 1.
            var request = new FindDtsRecordRequest();
            request.MatchKey = id;
            request.SearchInFields = new int[] { 1 };
            return FindFirst(project, request);
        }

        /// <summary>
        /// Routable overload: it also takes request options. The id always overwrites the request's
        /// MatchKey.
        /// </summary>
        [HttpGet]
        public ActionResult Get(string project, string id, FindDtsRecordRequest request)
        {
            request.MatchKey = id;
            // A null or empty SearchInFields falls back to field 1. Any fields the caller provided
            // are kept.
            if (request.SearchInFields == null
                || request.SearchInFields.Count() == 0)
            {
                request.SearchInFields = new int[] { 1 };
            }

            return FindFirst(project, request);
        }

        /// <summary>
        /// Provides ability to send list of required fields to return, like c# view
        /// </summary>
        /// <param name="project">The name of the project</param>
        /// <param name="id">The id of the record</param>
        /// <param name="request">The request specifying the fields to return</param>
        /// <returns>The operation result as a string object.</returns>
        [HttpPost]
        public ActionResult GetFieldValues(string project, string id, DTSRecordRequest request)
        {
            // Result stays false-by-default and Data stays null when the record's JSON comes back
            // empty.
            var result = new OperationResult<string>();
            try
            {
                var sess = WebSessionProxy.Get(Request);
                var proj = sess.OpenProject(project);
                var fieldValues = new FieldValueCollection(proj);
                // The path id overwrites any RecordID sent in the body. It is converted with
                // IfNullL first.
                request.RecordID = MqCenUtils.IfNullL(id);

                var rec = proj.Records.GetRecord(request.RecordID, true);
                // Only the fields listed in FieldsToGet are serialized. A null FieldsToGet throws,
                // and the catch turns that into a GENERIC error.
                var res = rec.GetJSON(request.FieldsToGet.ToArray());
                if (!string.IsNullOrEmpty(res))
                {
                    result.Result = true;
                    result.Data = res;
                }
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                result.Result = false;
                result.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.GENERIC, ex.Message);
            }

            return Json(result);
        }



        /// <summary>
        /// Returns the underlying record if one found 
        /// </summary>
        /// <param name="request">A populated instance of FindDtsRecordRequest</param>
        /// <returns>The record in json format</returns>
        [HttpPost]
        public ActionResult GetFromRequest(string project, FindDtsRecordRequest request)
        {
            // A null request returns a null ActionResult rather than a JSON error.
            ActionResult result = null;

            if (request != null)
            {
                // Any search fields the caller sent are replaced with field 1 before FindFirst
                // runs.
                request.SearchInFields = new int[] { 1 };
                return FindFirst(project, request);
            }
            return result;
        }

        /// <summary>
        /// Find first record matching the request
        /// POST http://hostname/ServiceCensusCore/ServiceCore/FindFirst
        /// Content-type application-json
        /// Request as FindDtsRecordRequest JSON Serialized
        /// </summary>
        /// <param name="project">The project name to search</param>
        /// <param name="request">Request FindDtsRecordRequest <see cref="FindDtsRecordRequest"/></param>
        /// <returns>Record data as required limited set of field (JSON OperationResult)</returns>
        [HttpPost]
        public ActionResult FindFirst(string project, FindDtsRecordRequest request)
        {
            // Result stays at its default and Data stays null unless a permitted match is found.
            // Exceptions are only logged, so they return the same empty result.
            var result = new OperationResult<string>();
            try
            {
                var sess = WebSessionProxy.Get(Request);
                var qeProject = sess.Projects.Get(project);
                FieldValueCollection res = null;
                List<ErrorCode> errorCodes = null;
                // Only People and Resources templates are searched. Any other template leaves res
                // and errorCodes null, which ends in the "no valid match" log line.
                switch (qeProject.TemplateID)
                {
                    case VNProject.ProjTemplate.People:
                        {
                            res = GetDtsRecordInfo_Users(qeProject, request, out errorCodes);
                            break;
                        }
                    case VNProject.ProjTemplate.Resources:
                        {
                            res = GetDtsRecordInfo_Resources(qeProject, request, out errorCodes);
                            break;
                        }
                }
                // Error codes are reported even when a record was found, which is how the
                // permission failure reaches the caller.
                if (errorCodes != null)
                {
                    result.ErrorCodes = errorCodes;
                }
                // Data is only filled when there is a record and no error codes. A
                // permission-blocked match therefore returns Result unset and Data empty.
                if (res != null && errorCodes == null)
                {
                    MqEventLog.LogInformation("Record: " + res.ToStringIDs(false), MqEventLog.EventLogLevel.logEventLogLevelHigh);
                    // The values are serialized with field names as the JSON property names.
                    result.Data = res.ToJSON(DtsFieldDef.JSONPropertyMapping.FieldName);
                    result.Result = true;
                }
                else
                {
                    MqEventLog.LogInformation("No valid match found for: " + request.MatchKey + ", or no permissions for the record.", MqEventLog.EventLogLevel.logEventLogLevelHigh);
                }

                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return Json(result, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Get the fields we will pass back from the request, or if the request doesn't specify, use the default fields or layout.
        /// </summary>
        /// <param name="proj">The current project</param>
        /// <param name="request">The request passed in - could be empty</param>
        /// <param name="defaultFieldIDs">Default fields to use</param>
        /// <returns>Collection of fields to get</returns>
        private int[] GetLayoutFields(VNProject proj, FindDtsRecordRequest request, params int[] defaultFieldIDs)
        {
            // A layout found by the request's LayoutID replaces the defaults completely. An
            // unknown or unset layout returns the defaults unchanged.
            var layout = proj.ListLayouts.Get(request.LayoutID);
            if (layout != null)
            {
                defaultFieldIDs = layout.GetFieldIDs();
            }
            return defaultFieldIDs;
        }

        /// <summary>
        /// Gets the field values of a user record
        /// </summary>
        /// <param name="proj">The current project</param>
        /// <param name="request">The request</param>
        /// <param name="errorCodes">OUT parameter - error codes when the record is not accessible</param>
        /// <returns>The field values of the record found</returns>
        private FieldValueCollection GetDtsRecordInfo_Users(VNProject proj, FindDtsRecordRequest request, out List<ErrorCode> errorCodes)
        {
            FieldValueCollection result = null;
            errorCodes = null;
            // The domain setting decides the default search fields below, by a plain substring
            // test.
            string domain = proj.Session.Settings.GetSettingValue(ConfigurationItemManager.Setting.Domain);
            // if request.searchinfields is empty we use some defaults
            int[] searchInFields;
            // Fields supplied by the caller always win. The two default sets below apply only when
            // SearchInFields is null or empty.
            if (request.SearchInFields != null
                && request.SearchInFields.Length > 0)
            {
                searchInFields = request.SearchInFields;
            }
            else if (domain.Contains("edu"))
            {
                searchInFields = new[] {
                    UserAccount.DtsFields.Lunch_ID.ID,
                    UserAccount.DtsFields.EmployeeID.ID,
                    UserAccount.DtsFields.Email_1.ID,
                    UserAccount.DtsFields.Full_Name.ID,
                    UserAccount.DtsFields.UserName.ID,
                    UserAccount.DtsFields.ID.ID
                };
            }
            else
            {
                searchInFields = new[] {
                    UserAccount.DtsFields.EmployeeID.ID,
                    UserAccount.DtsFields.Email_1.ID,
                    UserAccount.DtsFields.Full_Name.ID,
                    UserAccount.DtsFields.UserName.ID,
                    UserAccount.DtsFields.ID.ID
                };
            }

            var rec = proj.Records.GetRecordWithAnyKey(request.MatchKey, searchInFields);            
            if (rec != null)
            {
                if (rec.IsAccessibleToMe)
                {
                    // The record's choice-as-ID flag is saved, then set from the request for this
                    // read, and restored afterwards, so the record's flag is the same after the
                    // call as before it.
                    var currentValueFlag = rec.GetChoiceFieldValueAsID;
                    rec.GetChoiceFieldValueAsID = request.GetChoiceFieldValueAsID;
                    // Used when the request names no valid layout. A layout overrides this whole
                    // list through GetLayoutFields.
                    var defaultFields = new[] { UserAccount.DtsFields.ID.ID,
                                                UserAccount.DtsFields.Full_Name.ID,
                                                UserAccount.DtsFields.UserName.ID,
                                                UserAccount.DtsFields.Email_1.ID,
                                                UserAccount.DtsFields.EmployeeID.ID,
                                                UserAccount.DtsFields.First_Name.ID,
                                                UserAccount.DtsFields.Last_Name.ID,
                                                UserAccount.DtsFields.Grade_Level.ID,
                                                UserAccount.DtsFields.Homeroom_Teacher.ID,
                                                UserAccount.DtsFields.Location.ID,
                                                UserAccount.DtsFields.Category.ID,
                                                UserAccount.DtsFields.DisplayPic.ID,
                                                UserAccount.DtsFields.NumberOfRepairs.ID};
                    int[] fieldIDs = GetLayoutFields(proj, request, defaultFields);
                    result = rec.GetFieldValues(fieldIDs);
                    rec.GetChoiceFieldValueAsID = currentValueFlag;
                }
                else
                {
                    // A match the current user may not access is reported with this error code
                    // instead of returning its values.
                    errorCodes = ErrorCodeCollection.NewList("MATCH_FOUND_BUT_NOT_ACCESSIBLE_DUE_TO_PERMISSIONS");
                }
            }
            return result;
        }

        /// <summary>
        /// Gets the field values of an Asset record
        /// </summary>
        /// <param name="proj">The current project</param>
        /// <param name="request">The request</param>
        /// <param name="errorCodes">OUT parameter - error codes when the record is not accessible</param>
        /// <returns>The field values of the record found</returns>
        private FieldValueCollection GetDtsRecordInfo_Resources(VNProject proj, FindDtsRecordRequest request, out List<ErrorCode> errorCodes)
        {
            FieldValueCollection result = null;
            errorCodes = null;

            int[] searchInFields;
            if (request.SearchInFields != null
                && request.SearchInFields.Length > 0)
            {
                searchInFields = request.SearchInFields;
            }
            else
            {
                // Defaults for assets are ID, serial number and asset tag. For example, a scanned
                // tag with no caller-specified fields is matched against all three.
                searchInFields = new[] { 
                    Asset.DtsFields.ID.ID, 
                    Asset.DtsFields.SerialNumber.ID,
                    Asset.DtsFields.AssetTag.ID
                };
            }
            var rec = proj.Records.GetRecordWithAnyKey(request.MatchKey, searchInFields);
            if (rec != null)
            {
                if (rec.IsAccessibleToMe)
                {
                    var currentValueFlag = rec.GetChoiceFieldValueAsID;
                    // Resources lookups always read choice fields as text, whatever
                    // GetChoiceFieldValueAsID the request holds. The record's previous flag is
                    // restored below.
                    rec.GetChoiceFieldValueAsID = false;
                    var defaultFields = new[] {                                                
                        Asset.DtsFields.ID.ID,
                        Asset.DtsFields.Name.ID,
                        Asset.DtsFields.SerialNumber.ID,
                        Asset.DtsFields.AssetType.ID,
                        Asset.DtsFields.AssetTag.ID,
                        Asset.DtsFields.Location.ID,
                        Asset.DtsFields.Model.ID,
                        Asset.DtsFields.Manufacturer.ID
                    };
                    // Resources lookups ignore LayoutID and always return this fixed field list.
                    result = rec.GetFieldValues(defaultFields);
                    rec.GetChoiceFieldValueAsID = currentValueFlag;
                }
                else
                {
                    // Same permission rule as for users: a matched record that is not accessible
                    // produces an error code instead of its values.
                    errorCodes = ErrorCodeCollection.NewList("MATCH_FOUND_BUT_NOT_ACCESSIBLE_DUE_TO_PERMISSIONS");
                }
            }

            return result;
        }
        #endregion
        /// <summary>
		/// Updates Check In, Out or Repair state   
		/// </summary>
		/// <param name="request">populated instance of type Request.DTSAssetsRequest</param>
		/// <returns>JSON object: DTSAssetsRequest (Ok/Exception generated) </returns>
        [HttpPost]
        public string CIOMultiple(DTSAssetsRequest request)
        {
            var rst = new OperationResult<string>();
            try
            {
                rst.Result = true;
                MqEventLog.LogInformation($" {request.CheckOption} from Project: {request.Project} "
                                        + $"\n Checked by user: {request.UserID} \n Assets to {request.CheckOption}: "
                                        + $"{string.Join(",", request.Values)}", MqEventLog.EventLogLevel.logEventLogLevelHigh);
                var sess = WebSessionProxy.Get(Request);
                var proj = sess.OpenProject(request.Project);
                var errors = new List<string>();                
                var errCodes = new List<ErrorCode>();
                // Items are matched against serial number and asset tag only, within the request's
                // view.
                var searchFields = new[] { Asset.DtsFields.SerialNumber.ID, Asset.DtsFields.AssetTag.ID };
                // The request sends these flags as integers. Only the value 1 turns them on, so 0,
                // 2 or any other value leaves them off.
                bool doApply = request.DoApply == 1;
                bool allowAssign = request.AllowAssign == 1;
                int viewID = request.ViewID;

                foreach (var item in request.Values)
                {
                    DtsRecord asset = null;
                    if (!string.IsNullOrEmpty(item))
                    {
                        var matches = proj.Records.GetIDs(viewID, searchFields, item);
                        // An item must match exactly one record. Zero matches, several matches or
                        // a null result all fall to ERR_EXISTS below.
                        if (matches != null && matches.Length == 1)
                        {
                            asset = proj.Records.GetRecord(matches[0]);
                        }

                        if (asset != null)
                        {
                            var sts = (Asset.StatusLifeCycle)asset.GetFieldValue(Asset.DtsFields.Status);
                            // Checking in an asset that is already In_Stock is skipped and logged
                            // only. No entry is added to the returned list for it.
                            if (request.CheckOption == Asset.CHECK_IN && sts == Asset.StatusLifeCycle.In_Stock)
                            {
                                MqEventLog.LogInformation("Attempting to check in " + asset.ID + " but it is already in stock, so skipping it.", MqEventLog.EventLogLevel.logEventLogLevelHigh);
                            }
                            else if (Asset.IsValidNewStatus(request.CheckOption, sts))
                            {
                                // With doApply off, valid items are checked but not updated and
                                // produce no entry, so only problems are reported.
                                if (doApply)
                                {
                                    var fldValues = proj.FieldValuesToSave();
                                    if (allowAssign)
                                    {
                                        fldValues.Add(Asset.DtsFields.ActionOnAssignmentLimit, 1);
                                    }
                                    // Send_For_Repair is 1 only for the repair option. Any other
                                    // option writes 0.
                                    fldValues.Add(Asset.DtsFields.Send_For_Repair, (request.CheckOption == Asset.CHECK_REPAIR ? 1 : 0));

                                    // Check-in and repair clear the allocation by writing 0. Any
                                    // other option assigns the request's AllocatedTo person.
                                    fldValues.Add(Asset.DtsFields.Allocated_To_Person,
                                        (request.CheckOption == Asset.CHECK_IN
                                        || request.CheckOption == Asset.CHECK_REPAIR ? 0 : request.AllocatedTo));
                                    var updateParams = new UpdatableDtsRecord.UpdateParams();
                                    UpdatableDtsRecord.UpdateResults updateResults;
                                    asset.Update(fldValues, updateParams, out updateResults);
                                    // Successful updates are also added to this list, as
                                    // CIO_CHECKED entries. The list therefore carries per-item
                                    // outcomes, not just errors.
                                    if (string.IsNullOrEmpty(updateResults.Message))
                                    {
                                        errors.Add(string.Format("CIO_CHECKED:{0}", item));
                                    }
                                    else
                                    {
                                        errors.Add(string.Format("ERR:{0}", updateResults.Message));
                                    }
                                }
                            }
                            else //Else explain that you cannot change
                            {
                                errors.Add(string.Format("ERR_ABLE:{0}", item));
                            }
                        }
                        else
                        {
                            MqEventLog.LogInformation("No asset found matching " + item, MqEventLog.EventLogLevel.logEventLogLevelMinimum);
                            errors.Add(string.Format("ERR_EXISTS:{0}", item));
                        }
                    }
                    else
                    {
                        MqEventLog.LogInformation("skipping empty record", MqEventLog.EventLogLevel.logEventLogLevelHigh);
                    }
                }

                foreach (var errMsg in errors)//1 error type (since first entry of option is matched in agent
                {
                    errCodes.Add(new ErrorCode() { ErrorId = ErrorId.GENERIC, ErrorMessage = errMsg });
                }
                // At most 20 entries are returned. For example, 25 scanned items produce 25
                // entries but only the first 20 reach the caller, and Result stays true
                // throughout.
                rst.ErrorCodes = errCodes.Take(20);//Cap errors returned.

                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.logEventLogLevelMedium);
                rst.Result = false;
                rst.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.GENERIC, ex.Message);
            }
            return VNString.JSON_Serialize(rst);
        }

        [HttpPost]
        public string AddListToContainer(DTSAssetsRequest request)
        {
            var rst = new OperationResult<string>();
            try
            {
                rst.Result = true;
                var sess = WebSessionProxy.Get(Request);
                // The project is opened by the Resources template. The request's Project value is
                // not used here.
                var proj = sess.OpenProject(VNProject.ProjTemplate.Resources);
                var errors = new List<string>();
                var errCodes = new List<ErrorCode>();
                var containerId = 0;
                //create container - form code = 7207
                var containerName = $"Container {DateTime.Now.ToString("yyyy-MM-dd HH:ss")}";
                var creator = new AssetCreator(proj);
                var cv = proj.FieldValuesToSave();
                // The new record is tracked as a Bundle. The creator's result is a record ID,
                // where zero or less means creation failed.
                cv.Add(Asset.DtsFields.Track_As, (int)Asset.TrackAs.Bundle);
                cv.Add(Asset.DtsFields.SerialNumber, containerName);
                cv.Add(Asset.DtsFields.AssetTag, containerName);
                UpdatableDtsRecord.UpdateResults ur;
                containerId = creator.Create(7207, cv, out ur);
                if (containerId > 0)
                {
                    var container = proj.Records.GetRecord(containerId);
                    var subRecField = new DeclaredDtsField(Asset.DtsFields.Required_Assets.ID, Asset.DtsFields.Required_Assets.Name);
                    var subRecCol = new SubRecordCollection(container, subRecField);
                    if (request.Values.Any())
                    {
                        var searchFields = new[] { Asset.DtsFields.SerialNumber.ID, Asset.DtsFields.AssetTag.ID };
                        // A revision of zero skips all children without adding an error, so the
                        // caller sees Result true and no error codes.
                        var tries = container.GetRevision();
                        if (tries != 0)
                        {

                            foreach (var item in request.Values)
                            {
                                var childAsset = proj.Records.GetRecordWithAnyKey(item, searchFields);
                                if (childAsset != null)
                                {
                                    childAsset.UpdateField(Asset.DtsFields.ToDoActions.ID, request.CheckOption);
                                }
                                else
                                {
                                    errors.Add(item);
                                }
                            }
                            //Update the revision count to ensure guarenteed update of record
                            container.UpdateField(DtsRecord.FIELD_REVISION, tries + 1);
                        }
                    }
                    else
                    {
                        errors.Add("The list must contain items.");
                    }
                }
                else
                {
                    errors.Add("The container could not be created.");
                }

                foreach (var errMsg in errors)//1 error type (since first entry of option is matched in agent
                {
                    errCodes.Add(new ErrorCode() { ErrorId = ErrorId.GENERIC, ErrorMessage = errMsg });
                }
                rst.ErrorCodes = errCodes.Take(20);//Cap errors returned.

                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.logEventLogLevelMedium);
                rst.Result = false;
                rst.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.GENERIC, ex.Message);
            }
            return VNString.JSON_Serialize(rst);
        }


        [HttpPost]
        public string DeviceMonitor(DeviceMonitorRequest request)
        {
            var rst = new OperationResult<string>();
            try
            {
                // Result stays true when the device is not found. That case is reported only
                // through an error code.
                rst.Result = true;
				MqEventLog.LogInformation($"Device monitor details| Device:{request.Device}, User:{request.User}, Longitude: {request.LocationLongitude}, Latitude: {request.LocationLatitude}", MqEventLog.EventLogLevel.logEventLogLevelMedium);
                // This action builds its own trusted session from the service logon info file
                // instead of using WebSessionProxy, and closes it itself.
                var logonInfoFile = VNLogonInfoFile.GetServiceLogonInfoFile();
                var li = new VNLogonInfoFile(logonInfoFile);
                var sess = new MqCensusSessionCore();
                // If the trusted session does not open, nothing is updated and Result stays true.
                // CloseSession below is still called.
                if (sess.OpenTrustedSession(li.User, li.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"))
                {
                    var proj = sess.OpenProject(VNProject.ProjTemplate.Resources);
                    var searchFields = new[] { Asset.DtsFields.SerialNumber.ID, Asset.DtsFields.AssetTag.ID };
                    var asset = proj.Records.GetRecordWithAnyKey(request.Device, searchFields);
                    if (asset != null)
                    {
                        // The stored coordinates are read before any change, so the distance check
                        // compares the new report with the previous location.
                        var lat = asset.GetFieldValueC(Asset.DtsFields.Location_Latitude);
                        var lon = asset.GetFieldValueC(Asset.DtsFields.Location_Longitude);
                        var fields = proj.FieldValuesToSave();
                        // The primary user is only written when the request names one, so an empty
                        // user leaves the stored value unchanged.
                        if (!string.IsNullOrEmpty(request.User)) fields.Add(Asset.DtsFields.Primary_User, request.User);
                        // Coordinates are written only when the helper reports a distance above 5.
                        // For example, a reported 3 keeps the stored location, and 7 replaces both
                        // values.
                        if (GeoUtilities.CalculateDistanceKm(request.LocationLatitude, request.LocationLongitude, lat, lon) > 5)
                        {
                            fields.Add(Asset.DtsFields.Location_Latitude, request.LocationLatitude);
                            fields.Add(Asset.DtsFields.Location_Longitude, request.LocationLongitude);
                        }
                        // Update runs even when the fields collection holds no new values, for
                        // example when no user was sent and the device has not moved beyond the
                        // limit.
                        asset.Update(fields);
                    }
                    else
                    {
                        rst.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.GENERIC, $"Device with ID: {request.Device} does not exist.");
                    }
                }
                sess.CloseSession();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.logEventLogLevelMedium);
                rst.Result = false;
                rst.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.GENERIC, ex.Message);
            }
            return VNString.JSON_Serialize(rst);
        }

        /// <summary>
        /// Gets a Standard Data response based on request. Currently should only ever have one item in result
        /// </summary>
        [HttpPost]
        public string GetData(GetDataRequest request)
        {
            // numRecsFound starts at zero, so an exception or a skipped search returns a response
            // reporting no matches.
            var response = new RecData { numRecsFound = 0 };
            try
            {
                var sess = WebSessionProxy.Get(Request);
                var proj = sess.OpenProject(request.ProjID);
                int[] recIDs = new int[0];
                MqEventLog.LogInformation("GetData " + request.Srch + " in fields " + string.Join(",", request.SrchFlds), MqEventLog.EventLogLevel.logEventLogLevelHigh);
                // The search runs only with non-empty search text and at least one field.
                // Otherwise recIDs stays an empty array and zero is reported.
                if (!String.IsNullOrEmpty(request.Srch) && request.SrchFlds.Length > 0)
                {
                    recIDs = proj.Records.GetIDs(request.ViewID, request.SrchFlds, request.Srch);
                }

                if (null != recIDs)
                {
                    MqEventLog.LogInformation("Found " + recIDs.Length + " matches");
                    // XML is built only for a single match. With several matches only the count is
                    // returned, with no id or XML.
                    if (recIDs.Length == 1)
                    {
                        int id = recIDs[0];
                        response.id = id;
                        response.xml = GetDataXML(id, request.ViewID, proj, sess.DataStore(VNDataStore.DataStoreType.SQLServer_Web));
                    }
                    response.numRecsFound = recIDs.Length;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return VNString.JSON_Serialize(response);
        }

        #region Private Methods

        /// <summary>
        /// Returns an empty string when the view has no SQL, no XML_Template, or on any exception.
        /// Otherwise each [ColumnName] placeholder in the template is replaced with that column's
        /// value from the first row.
        /// </summary>
        private string GetDataXML(int ID, int viewID, VNProject proj, VNDataStore dsWeb)
        {
            string xml = "";

            try
            {

                var view = new WebView(proj, viewID);
                // GetDataSQL returns the record-load SQL with this record's ID already
                // substituted.
                string res = GetDataSQL(dsWeb, view, ID);


                if (res != "")
                {
                    string xml_template = view.Attributes.GetValue(WebViewAttributeCollection.Attribute.XML_Template);

                    if (xml_template != "")
                    {
                        var ds = proj.ExecuteQuery(res);
                        // Only the first row of the first table is used to fill the template.
                        if (ds.Tables[0] != null && ds.Tables[0].Rows[0] != null)
                        {
                            xml = xml_template;
                            foreach (DataColumn colname in ds.Tables[0].Columns)
                            {
                                string colNameStr = colname.ColumnName;
                                string val = MqCenUtils.IfNull(ds.Tables[0].Rows[0][colNameStr]);
                                if (colNameStr != "")
                                {
                                    // escape the most critical xml chars
                                    val = val.Replace(@"\", @"\\");
                                    val = val.Replace("\n", @"\n");
                                    // SecurityElement.Escape turns characters such as < and & into
                                    // XML entities. For example, "a<b" fills the placeholder as
                                    // "a&lt;b".
                                    xml = xml.Replace("[" + colNameStr + "]", SecurityElement.Escape(val)); //Some agents not setup to handle encoded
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
            return xml;
        }

        /// <summary>
        /// Returns the view's record-load SQL with %1 replaced by the record ID, or an empty string
        /// if no SQL can be built or an error occurs.
        /// </summary>
        private string GetDataSQL(VNDataStore dsWeb, WebView view, int ID)
        {
            // get SQL for a given view type - cache SQL in global collection
            string res = "";

            try
            {

                string sql = "";
                // Generated SQL is cached per view ID in the shared GlobalState.WebFieldSQLs list,
                // so later calls for the same view skip building the DtsForm.
                if (GlobalState.WebFieldSQLs.Exists(x => x.ViewID == view.ID))
                {
                    sql = GlobalState.WebFieldSQLs.Find(x => x.ViewID == view.ID).SQL;
                }

                if (sql == "")
                {
                    var form = new DtsForm(view);
                    sql = form.GetLoadRecordSQLTemplate();
                    // Only non-empty SQL is cached, so a view that yields no SQL is rebuilt on
                    // every call.
                    if (sql != "")
                    {
                        var webFieldSQL = new WebFieldSQL();
                        webFieldSQL.ViewID = view.ID;
                        webFieldSQL.SQL = sql;
                        GlobalState.WebFieldSQLs.Add(webFieldSQL);
                    }
                }

                if (sql != "")
                {
                    // Every %1 placeholder becomes the ID. For example, a template ending "WHERE
                    // nID = %1" with ID 42 ends "WHERE nID = 42".
                    res = sql.Replace("%1", ID.ToString());
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return res;
        }



        #endregion
        #endregion
    }
}
