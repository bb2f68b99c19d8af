/*
 * Turns a ViewID and an optional QueryID from the query string into a view URL and redirects to
 * it, or answers 404 when no URL is found.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using MqUtilsNET;
using MqCenCore;

namespace DashEndpoint
{
    public partial class viewredirect : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            string ViewID = Request.QueryString["ViewID"];
            int QueryID = 0;
            if (Request.QueryString["QueryID"] != null)
            {
                QueryID = MqCenUtils.IfNullL(Request.QueryString["QueryID"]);
            }
            string URL = GetViewURL(ViewID, QueryID);
            // Redirects with a 301 status. A failure in GetViewURL makes this an empty URL,
            // answered with 404.
            if (URL == "")
                Response.StatusCode = 404;
            else
                Response.RedirectPermanent(URL);
        }
        /// <summary>
        /// Returns an empty string when ViewID is missing, blank or 0, or when getting the session,
        /// parsing or the lookup throws, because the exception is only logged. For ViewID=7 it
        /// returns whatever WebViewsManager gives for view 7 and the query ID.
        /// </summary>
        private string GetViewURL(string ViewID, int queryID)
        {
            string result = "";
            try
            {
                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                if (!String.IsNullOrWhiteSpace(ViewID))
                {
                    int iViewID = int.Parse(ViewID);
                    if (iViewID != 0)
                    {
                        result = new WebViewsManager(session).GetViewURL(iViewID, queryID);
                    }
                }
            }
            catch (Exception ex)
            {
            	MqEventLog.LogError(ex);
            }
            return result;
        }
    }
}
