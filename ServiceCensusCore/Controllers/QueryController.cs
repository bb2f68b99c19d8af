/*
 * Exposes JSON endpoints that create, read, change, copy, delete and share a project's saved
 * queries, and that list a web view's queries and query-by fields. Each action follows the same
 * pattern. It gets the session from the request, looks up the project by name, turns the id text
 * into a number, does its work, calls WebSessionProxy.OnEndRequest, and returns an OperationResult
 * serialized to JSON. An exception is logged and becomes Result false with an error code built
 * from its message, so the caller still gets the JSON envelope. Add and Update pass the real work
 * to AddQuery and UpdateQuery, and Add, Update, Rename and Copy reload the project's query
 * collection after writing.
 */
using Entities.Common;
using MqCenCore;
using MqUtilsNET;
using ServiceCensusCore.RequestEntities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using CyneZo;

namespace ServiceCensusCore.Controllers
{
    public class QueryController : Controller
    {
        /// <summary>
        /// Creates a query from the request and can start from the conditions of an existing query.
        /// On success Data holds the new query id as text; otherwise Result is false and Data stays
        /// empty.
        /// </summary>
        [HttpPost]
        public string Add(string project, string id, QueryDetails request)
        {
            OperationResult<string> resp = new OperationResult<string>();
            try
            {
                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                VNProject proj = session.Projects.Get(project);
                // Here id names the base query, not the new one. AddQuery only uses a base when
                // this number is above zero and the query exists.
                int baseQueryID = MqCenUtils.IfNullL(id);

                int queryID = AddQuery(request, proj, baseQueryID);
                // AddQuery returns 0 when no id could be generated or the insert failed, so only a
                // positive value counts as success.
                if (queryID > 0)
                {
                  resp.Data = queryID.ToString();
                  resp.Result = true;
                }
                else
                {
                  resp.Result = false;
                }

                // Reached only when no exception is thrown; the catch block below does not call
                // OnEndRequest.
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                resp.Result = false;
                // The client's error code is built from the exception message, and the full
                // exception has already gone to the event log.
                resp.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.MqCenException, ex.Message);
            }

            return VNString.JSON_Serialize(resp);
        }

        /// <summary>
        /// Rewrites the stored query with the given id from the request: its conditions (only when
        /// they are simple), default layout and sort, and owner. Data is never set.
        /// </summary>
        [HttpPost]
        public string Update(string project, string id, QueryDetails request)
        {
            OperationResult<string> resp = new OperationResult<string>();
            try
            {
                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                VNProject proj = session.Projects.Get(project);
                int queryID = MqCenUtils.IfNullL(id);
                // Result false covers a non-positive id, an unknown id and a null lookup alike,
                // with no error code to tell them apart.
                resp.Result = UpdateQuery(request, queryID, proj);

                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                resp.Result = false;
                resp.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.MqCenException, ex.Message);
            }

            return VNString.JSON_Serialize(resp);
        }

        /// <summary>
        /// Deletes the stored query and drops it from the project's cached collection. Result is
        /// whatever query.Delete returns, and it is false when the id is not positive or not found.
        /// The request body is not read.
        /// </summary>
        [HttpPost]
        public string Delete(string project, string id, QueryDetails request)
        {
            OperationResult<string> resp = new OperationResult<string>();
            try
            {
                bool result = false;

                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                VNProject proj = session.Projects.Get(project);
                int queryID = MqCenUtils.IfNullL(id);

                // Checking Exists first lets an unknown id end quietly with Result false.
                if (queryID > 0 && proj.Queries.Exists(queryID))
                {
                    VNQuery query = proj.Queries.Get(queryID);
                    if (query != null)
                    {
                        result = query.Delete();
                        // The cached entry is removed whatever Delete returned.
                        proj.Queries.Remove(queryID);
                    }
                }

                resp.Result = result;
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                resp.Result = false;
                resp.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.MqCenException, ex.Message);
            }

            return VNString.JSON_Serialize(resp);
        }

        /// <summary>
        /// Sets Name and Caption to the requested name, saves, and returns the unchanged query id
        /// in Data. It has no HttpPost attribute, so MVC routes any verb to it.
        /// </summary>
        public string Rename(string project, string id, QueryDetails request)
        {
            OperationResult<string> resp = new OperationResult<string>();
            try
            {
                bool result = false;

                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                VNProject proj = session.Projects.Get(project);

                int queryID = MqCenUtils.IfNullL(id);
                if (queryID > 0 && proj.Queries.Exists(queryID))
                {
                    VNQuery query = proj.Queries.Get(queryID);
                    if (query != null)
                    {
                        query.Name = request.Name;
                        // Get and GetAll report Caption as the name, so it is kept equal to Name.
                        query.Caption = query.Name;
                        query.Save();

                        // Invalidate VNQueryCollection cache so that
                        // the next request receives a new copy from the database
                        proj.Queries.Reload();

                        // OK
                        resp.Data = queryID.ToString();
                        result = true;
                    }
                }

                resp.Result = result;
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                resp.Result = false;
                resp.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.MqCenException, ex.Message);
            }

            return VNString.JSON_Serialize(resp);
        }

        /// <summary>
        /// Copies the query under the requested name and returns the copy's id in Data. When
        /// request.ViewID is positive, the copy is also added to that view.
        /// </summary>
        public string Copy(string project, string id, QueryDetails request)
        {
            OperationResult<string> resp = new OperationResult<string>();
            try
            {
                bool result = false;

                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                VNProject proj = session.Projects.Get(project);

                int queryID = MqCenUtils.IfNullL(id);
                if (queryID > 0 && proj.Queries.Exists(queryID))
                {
                    VNQuery query = proj.Queries.Get(queryID);
                    if (query != null)
                    {
                        // Name and Caption are set on the loaded source object before Copy is
                        // called on it; the source is not saved here.
                        query.Name = request.Name;
                        query.Caption = query.Name;
                        int copiedQueryID = query.Copy(proj);

                        // Invalidate VNQueryCollection cache so that
                        // the next request receives a new copy from the database
                        proj.Queries.Reload();

                        // The copy is looked up only after the Reload above, so the reloaded
                        // collection must already hold copiedQueryID for the view to receive it.
                        // If it does not, the copy is still reported as a success.
                        if (request.ViewID > 0 && proj.Queries.Exists(copiedQueryID))
                        {
                            // Add copied query to view
                            VNQuery copiedQuery = proj.Queries.Get(copiedQueryID);
                            // The view is built from the project and ViewID without checking
                            // proj.WebViews.
                            WebView view = new WebView(proj, request.ViewID);
                            view.Add(copiedQuery);
                        }

                        // OK
                        result = true;
                        resp.Data = copiedQueryID.ToString();
                    }
                }

                resp.Result = result;
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                resp.Result = false;
                resp.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.MqCenException, ex.Message);
            }

            return VNString.JSON_Serialize(resp);
        }

        /// <summary>
        /// Returns one query's details, including its conditions, serialized to JSON and placed in
        /// Data. The response therefore carries a JSON string nested inside the outer JSON.
        /// </summary>
        public string Get(string project, string id, QueryDetails request)
        {
            OperationResult<string> resp = new OperationResult<string>();
            try
            {
                bool result = false;

                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                VNProject proj = session.Projects.Get(project);

                int queryID = MqCenUtils.IfNullL(id);
                if (queryID > 0 && proj.Queries.Exists(queryID))
                {
                    VNQuery query = proj.Queries.Get(queryID);
                    if (query != null)
                    {
                        QueryDetails queryDetails = new QueryDetails();
                        queryDetails.ID = query.ID;
                        queryDetails.Name = query.Caption;
                        // A query owned by UserMacros.None counts as global; UpdateQuery assigns
                        // this same owner when IsGlobal is set.
                        queryDetails.IsGlobal = (query.OwnerID == UserMacros.None.ID);
                        queryDetails.Conditions = ConvertExpressionsToConditions(query.ConditionExpressions);
                        // Clients may edit conditions only when the expression set is simple,
                        // which matches UpdateQuery replacing conditions only in that case.
                        queryDetails.ConditionsCanBeModified = query.ConditionExpressions.IsSimple();
                        // The text form is sent as well, so complex conditions that cannot be
                        // edited can still be shown.
                        queryDetails.ConditionsStr = query.ConditionExpressions.ToString();
                        queryDetails.DefaultSort = query.DefaultSortID;
                        queryDetails.DefaultLayout = query.DefaultLayoutID;

                        // OK
                        resp.Data = VNString.JSON_Serialize(queryDetails);
                        result = true;
                    }
                }

                resp.Result = result;
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                resp.Result = false;
                resp.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.MqCenException, ex.Message);
            }

            return VNString.JSON_Serialize(resp);
        }

        /// <summary>
        /// Lists the queries of a web view; here id is the view id, not a query id. Unlike the
        /// other actions, it checks session and project for null and logs a warning when the
        /// session, the project or the view is missing, leaving Result false.
        /// </summary>
        public string GetAll(string project, string id, QueryDetails request)
        {
            OperationResult<string> resp = new OperationResult<string>();
            try
            {
              MqEventLog.LogInformation("In GetAll for proj " + project + " + view " + id);
              bool result = false;

              MqCensusSessionCore session = WebSessionProxy.Get(Request);
              if (session != null)
              {
                VNProject proj = session.Projects.Get(project);
                if (proj != null)
                {
                  int viewID = MqCenUtils.IfNullL(id);
                  // A non-positive view id falls through with no warning and Result false.
                  if (viewID > 0)
                  {
                    if (proj.WebViews.Exists(x => x.ID == viewID))
                    {
                      WebView webView = proj.WebViews.Find(x => x.ID == viewID);
                      if (webView != null)
                      {

                        List<QueryDetails> queryDetailsList = new List<QueryDetails>();

                        // When Queries reads as null after this assignment, Result stays false and
                        // nothing is logged.
                        webView.Queries = null;

                        if (webView.Queries != null)
                        {
                          MqEventLog.LogInformation("There are " + webView.Queries.Count + " queries in the view");

                          foreach (VNQuery query in webView.Queries)
                          {
                            // Only id, caption, global flag, default sort and default layout are
                            // filled in; unlike Get, no conditions are sent.
                            QueryDetails queryDetails = new QueryDetails();
                            queryDetails.ID = query.ID;
                            queryDetails.Name = query.Caption;
                            queryDetails.IsGlobal = (query.OwnerID == UserMacros.None.ID);
                            queryDetails.DefaultSort = query.DefaultSortID;
                            queryDetails.DefaultLayout = query.DefaultLayoutID;

                            queryDetailsList.Add(queryDetails);
                          }

                          // OK
                          resp.Data = VNString.JSON_Serialize(queryDetailsList);
                          result = true;
                        }
                      }
                    }
                    else
                    {
                      MqEventLog.LogWarning("View " + viewID + " doesn't exist in project " + proj);
                    }
                  }
                }
                else
                {
                  MqEventLog.LogWarning("QueryController.GetAll - proj " + project + " is null");
                }
              }
              else
              {
                MqEventLog.LogWarning("QueryController.GetAll - session is null");
              }

              resp.Result = result;
              WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                resp.Result = false;
                resp.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.MqCenException, ex.Message);
            }

            return VNString.JSON_Serialize(resp);
        }

        /// <summary>
        /// Builds a new collection by appending each condition in order. A null list gives an empty
        /// collection, so UpdateQuery empties a simple query's conditions when the request carries
        /// none.
        /// </summary>
        private ConditionExpressionCollection ConvertConditionsToExpressions(List<ConditionExpression> conditions)
        {
            ConditionExpressionCollection conditionColl = new ConditionExpressionCollection();
            if (conditions != null)
            {
                foreach (ConditionExpression condition in conditions)
                {
                    conditionColl.Append(condition);
                }
            }

            return conditionColl;
        }

        /// <summary>
        /// Copies the collection's items, in order, into a list that can be serialized. A null
        /// collection makes the foreach throw, and Get's catch turns that into Result false.
        /// </summary>
        private List<ConditionExpression> ConvertExpressionsToConditions(ConditionExpressionCollection conditionColl)
        {
            List<ConditionExpression> conditions = new List<ConditionExpression>();
            foreach (ConditionExpression expression in conditionColl)
            {
                conditions.Add(expression);
            }

            return conditions;
        }

        /// <summary>
        /// Grants the AllNonDeletePublic feature set on the query to the group named in the
        /// request. Only the name is used from the DeclaredUserGroup built with id 0. Result is
        /// true whenever the id is positive and no exception occurs.
        /// </summary>
        [HttpPost]
        public string GrantAccess(string project, string id, SecuredObjDetails request)
        {
            OperationResult<string> resp = new OperationResult<string>();
            try
            {
                bool result = false;

                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                VNProject proj = session.Projects.Get(project);

                int queryID = MqCenUtils.IfNullL(id);
                if (queryID > 0)
                {
                    DeclaredUserGroup group = new DeclaredUserGroup(0, request.Group);
                    // The query is fetched without an Exists check; any exception from this chain
                    // ends in the catch with Result false.
                    proj.Queries.Get(queryID).Security.SetAccess(group.Name,
                        GroupFeature.Features.AllNonDeletePublic, VNSystemObjectSecurity.Access.Grant);

                    result = true;
                }

                resp.Result = result;
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                resp.Result = false;
                resp.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.MqCenException, ex.Message);
            }

            return VNString.JSON_Serialize(resp);
        }

        /// <summary>
        /// Does the same as GrantAccess, but revokes the same feature set for the named group with
        /// Access.Revoke.
        /// </summary>
        [HttpPost]
        public string RevokeAccess(string project, string id, SecuredObjDetails request)
        {
            OperationResult<string> resp = new OperationResult<string>();
            try
            {
                bool result = false;

                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                VNProject proj = session.Projects.Get(project);

                int queryID = MqCenUtils.IfNullL(id);
                if (queryID > 0)
                {
                    DeclaredUserGroup group = new DeclaredUserGroup(0, request.Group);
                    proj.Queries.Get(queryID).Security.SetAccess(group.Name,
                        GroupFeature.Features.AllNonDeletePublic, VNSystemObjectSecurity.Access.Revoke);

                    result = true;
                }

                resp.Result = result;
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                resp.Result = false;
                resp.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.MqCenException, ex.Message);
            }

            return VNString.JSON_Serialize(resp);
        }

        /// <summary>
        /// Removes a query from a view without deleting the query. Result is true only when both
        /// the query id and request.ViewID are positive and no exception occurs.
        /// </summary>
        [HttpPost]
        public string Remove(string project, string id, QueryDetails request)
        {
            OperationResult<string> resp = new OperationResult<string>();
            try
            {
                bool result = false;

                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                VNProject proj = session.Projects.Get(project);


                // This VNQuery carries only the id, so the query is neither loaded nor checked
                // against the project before being removed from the view.
                VNQuery query = new VNQuery();
                int queryID = MqCenUtils.IfNullL(id);
                if (queryID > 0)
                {
                    query.ID = queryID;

                    // Remove query from a view
                    if (request.ViewID > 0)
                    {
                        MqEventLog.LogInformation("Remove query " + queryID + " from " + request.ViewID);

                        WebView view = new WebView(proj, request.ViewID);
                        view.Remove(query);
                        result = true;
                    }
                }

                resp.Result = result;
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                resp.Result = false;
                resp.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.MqCenException, ex.Message);
            }

            return VNString.JSON_Serialize(resp);
        }

        /// <summary>
        /// For the view whose id is given, returns the fields that have CanQueryBy set, each as a
        /// pair of field id text and caption. It has no verb attribute.
        /// </summary>
        public string GetSQEFields(string project, string id)
        {
            OperationResult<string> resp = new OperationResult<string>();
            try
            {
                bool result = false;

                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                VNProject proj = session.Projects.Get(project);

                int viewID = MqCenUtils.IfNullL(id);
                // There is no positive-id check; a view is used only when one has exactly this ID.
                if (proj.WebViews.Exists(x => x.ID == viewID))
                {
                    WebView webView = proj.WebViews.Find(x => x.ID == viewID);
                    if (webView != null)
                    {
                        List<RequestResponseEntities.ResponseEntities.SQEField> retFields = new List<RequestResponseEntities.ResponseEntities.SQEField>();
                        foreach (WebViewField field in webView.Fields)
                        {
                            if (field.CanQueryBy)
                            {
                                RequestResponseEntities.ResponseEntities.SQEField em = new RequestResponseEntities.ResponseEntities.SQEField();
                                // For example, a field with ID 12 and caption Status becomes field
                                // "12", value "Status".
                                em.field = field.ID.ToString();
                                em.value = field.Caption;
                                retFields.Add(em);
                            }
                        }

                        // OK
                        resp.Data = VNString.JSON_Serialize(retFields);
                        result = true;
                    }
                }

                resp.Result = result;
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                resp.Result = false;
                resp.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.MqCenException, ex.Message);
            }

            return VNString.JSON_Serialize(resp);
        }

        /// <summary>
        /// Builds and stores a new query and returns its id, or 0 when no id is generated or
        /// AddToDB fails. The optional base query is resolved first, then settings and owner are
        /// applied, an id is taken, conditions are assembled, and the query is inserted. The
        /// collection is reloaded and the view updated only after a successful insert.
        /// </summary>
        private int AddQuery(QueryDetails request, VNProject proj, int baseQueryID)
        {
            int queryID = 0;

            VNQuery baseQuery = null;
            if (baseQueryID > 0 && proj.Queries.Exists(baseQueryID))
            {
                baseQuery = proj.Queries.Get(baseQueryID);
            }

            VNQuery newQuery = new VNQuery();
            // Only positive layout and sort ids are applied, so 0 keeps whatever a new VNQuery
            // starts with.
            if (request.DefaultLayout > 0)
            {
                newQuery.DefaultLayoutID = request.DefaultLayout;
            }
            if (request.DefaultSort > 0)
            {
                newQuery.DefaultSortID = request.DefaultSort;
            }
            // A non-global query is owned by the current user; a global one keeps the owner that a
            // new VNQuery starts with.
            if (!request.IsGlobal)
            {
                newQuery.OwnerID = proj.Session.GetUserID();
            }

            // The next id for the table is taken before the insert. If it is not positive, nothing
            // is stored and 0 is returned.
            int newQueryID = IDGenerator.GetNextID("tblSystemCustomQueries", proj.DataStore());
            if (newQueryID > 0)
            {
                newQuery.ID = newQueryID;
                newQuery.Name = request.Name;
                newQuery.Caption = newQuery.Name;

                // Base conditions come first and request conditions are appended after them: a
                // base holding A and a request holding B and C gives A, B, C.
                if (baseQuery != null)
                {
                  newQuery.ConditionExpressions = baseQuery.ConditionExpressions.Clone();
                }

                if (request.Conditions != null)
                {
                    // Add other conditions
                    foreach (ConditionExpression condition in request.Conditions)
                    {
                        newQuery.ConditionExpressions.Append(condition);
                    }
                }

                if (newQuery.AddToDB(proj))
                {
                    // Invalidate VNQueryCollection cache so that
                    // the next request receives a new copy from the database
                    proj.Queries.Reload();

                    // OK
                    queryID = newQueryID;

                    // The outcome of adding to the view does not change the returned id.
                    if (request.ViewID > 0)
                    {
                        // Add new query to view
                        WebView view = new WebView(proj, request.ViewID);
                        view.Add(newQuery);
                    }
                }
            }

            return queryID;
        }

        /// <summary>
        /// Applies the request to an existing query and saves it. It returns false only when the id
        /// is not positive, not in the collection, or Get yields null.
        /// </summary>
        private bool UpdateQuery(QueryDetails request, int queryID, VNProject proj)
        {
            bool result = false;
            if (queryID > 0 && proj.Queries.Exists(queryID))
            {
                VNQuery query = proj.Queries.Get(queryID);
                if (query != null)
                {
                    // The check is on the stored conditions, not the request's. When they are
                    // simple they are replaced completely, so a request with null Conditions
                    // leaves an empty collection.
                    if (query.ConditionExpressions.IsSimple())
                    {
                      query.ConditionExpressions = ConvertConditionsToExpressions(request.Conditions);
                    }
                    // If new query conditions is complex, don't bother trying to change them

                    if (request.DefaultLayout > 0)
                    {
                      query.DefaultLayoutID = request.DefaultLayout;
                    }
                    if (request.DefaultSort > 0)
                    {
                      query.DefaultSortID = request.DefaultSort;
                    }
                    // Ownership is always rewritten: IsGlobal false gives the query to the current
                    // user even if another user owned it.
                    if (request.IsGlobal)
                    {
                        query.OwnerID = UserMacros.None.ID;
                    }
                    else
                    {
                        query.OwnerID = proj.Session.GetUserID();
                    }

                    query.Save();

                    // Invalidate VNQueryCollection cache so that
                    // the next request receives a new copy from the database
                    proj.Queries.Reload();

                    // OK
                    result = true;
                }
            }

            return result;
        }
    }
}
