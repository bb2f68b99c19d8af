/*
 * Serves report output for a project. Export returns a report's data as CSV text, using parameters
 * posted in the request. GetSQL returns the SQL behind a report's data source, using parameters
 * read from the query string. Both return plain strings and, on an exception, return its message
 * in place of the result.
 */
using MqCenCore;
using MqUtilsNET;
using ServiceCensusCore.RequestEntities;
using System;
using System.Web;
using System.Web.Mvc;

namespace ServiceCensusCore.Controllers
{
    public class ReportController : Controller
    {
        [HttpPost]
        public string Export(string project, string id, Entities.Report.ReportRequest.ReportDetails request)
        {
            string response = "";
            try
            {
                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                VNProject proj = session.Projects.Get(project);
                ReportsMgr mgr = new ReportsMgr(proj);
                // id is the report id, and the manager built on the project does the lookup and
                // export.
                response = mgr.ExportReportToCSV(MqCenUtils.IfNullL(id), request.RptParams);

                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                response = ex.Message;
            }

            return response;
        }

        [HttpGet]
        public string GetSQL(string project, string id)
        {
            string response = "";
            try
            {
                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                VNProject proj = session.Projects.Get(project);
                Report report = proj.Reports.Get(MqCenUtils.IfNullL(id));
                ReportParametersCollection parameters = new ReportParametersCollection(proj);
                parameters.LoadFromQueryString(Request.QueryString);
                response = report.GetDataSourceSQL(parameters);
                // Logged at the Always level and includes the full query string and the generated
                // SQL.
                MqEventLog.LogInformation("Generating SQL for report ID:" + id
                            + ", Caption:" + report.Caption
                            + ", params:\n" + Request.QueryString
                            + "\nReturned SQL:\n" + response, MqEventLog.EventLogLevel.Always);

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
