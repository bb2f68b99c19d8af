/*
 * Returns list grids as XML strings through two GetListXML overloads that differ by verb. GET
 * builds the list that a record's field is configured to show, filling condition parameters with
 * the record id. POST builds a list from explicit query, layout and sort ids plus positional
 * parameters. Both open the project through the session, set ValueOfChoiceFieldsByName to false,
 * ask for record URLs, and let ListGrid render the XML. On an exception they return the message
 * text.
 */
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
    public class UIListController : Controller
    {
        public ActionResult Index()
        {
            return View();
        }

        [HttpGet]
        public string GetListXML(string project, GetListForDtsFieldRequest request)
        {
            string response = "";
            try
            {
                MqEventLog.LogInformation("Getting list for Project:" + project + "\nRequest:" + request.ToString());
                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                // OpenProject is used here instead of Projects.Get; a null project or an unknown
                // field leaves the response empty.
                VNProject proj = session.OpenProject(project, false);
                if (proj != null && proj.Fields.Exists(request.FieldID))
                {
                    Field fld = proj.Fields.GetField(request.FieldID);
                    DtsRecord record = proj.Records.GetRecord(request.DtsRecordID, false);
                    // The list may draw on another project, DataSourceProject, which is used both
                    // to fill parameters and to render the grid.
                    DtsField_DtsRecordList listConfig = new DtsField_DtsRecordList(record, fld);
                    DataListInfo listInfo = listConfig.GetDataListInfo();
                    listInfo.Conditions.ValueOfChoiceFieldsByName = false;
                    // Condition parameters are filled with the record id as text.
                    listInfo.Conditions.ReplaceParameters(listConfig.DataSourceProject, request.DtsRecordID.ToString());
                    listInfo.AddRecordURL = true;

                    ListGrid listGrid = new ListGrid(listConfig.DataSourceProject);
                    response = listGrid.GetXMLList(listInfo);
                }

                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                response = ex.Message;
            }

            return response;
        }

        [HttpPost]
        public string GetListXML(string project, GetListRequest request)
        {
            string response = "";
            try
            {
                MqEventLog.LogInformation("Getting list for Project:" + project + "\nRequest:" + request.ToString());
                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                VNProject proj = session.OpenProject(project, false);
                if (proj != null)
                {
                    DataListInfo listInfo = new DataListInfo(proj, request.QueryID, request.LayoutID, request.SortID);
                    listInfo.Conditions.ValueOfChoiceFieldsByName = false;
                    if (request != null && request.Params != null)
                    {
                        // Parse parameters
                        IEnumerable<string> parameters = request.Params.Select(p => p.Val);

                        listInfo.Conditions.ReplaceParameters(proj, parameters.ToArray());
                    }
                    listInfo.AddRecordURL = true;

                    ListGrid listGrid = new ListGrid(proj);
                    response = listGrid.GetXMLList(listInfo);
                }

                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                response = ex.Message;
            }

            return response;
        }
    }
}
