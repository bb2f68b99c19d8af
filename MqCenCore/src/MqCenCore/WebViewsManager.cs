using System.Collections.Generic;
using System.Data;
using System.Linq;

using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// A web view: a page of the web application that shows a project's records.
    /// </summary>
    public class WebView
    {
        public WebView(VNProject project, int id)
        {
            Project = project;
            ID = id;
        }

        public VNProject Project { get; }
        public int ID { get; }
        public string Name { get; internal set; } = "";
        public string URL { get; internal set; } = "";
    }

    /// <summary>
    /// The web views the session's user may open: rows of tblWebViews in the definitions store
    /// (nID, nProjectID, tName, tURL), subject to MqSecurityManager's view security.
    /// </summary>
    public class WebViewsManager
    {
        private const string TABLE = "tblWebViews";
        private readonly MqCensusSessionCore _session;

        public WebViewsManager(MqCensusSessionCore session)
        {
            _session = session;
        }

        private DataTable GetAvailableViews()
        {
            string sql = MqSecurityManager.GetAvailableObjectsSQL(_session, TABLE, MqSecurityManager.SecurityFeature.View);
            return _session.DataStore(VNDataStore.DataStoreType.cenDef).ExecuteQuery(sql).Tables[0];
        }

        public List<int> GetAvailableViewIDs()
        {
            return GetAvailableViews().Rows.Cast<DataRow>().Select(r => MqCenUtils.IfNullL(r["nID"])).ToList();
        }

        /// <summary>
        /// The view if the user may open it, else null.
        /// </summary>
        public WebView GetView(int viewID)
        {
            DataRow row = GetAvailableViews().Rows.Cast<DataRow>().FirstOrDefault(r => MqCenUtils.IfNullL(r["nID"]) == viewID);
            if (row == null)
                return null;
            return new WebView(_session.Projects.Get(MqCenUtils.IfNullL(row["nProjectID"])), viewID)
            {
                Name = MqCenUtils.IfNull(row["tName"]),
                URL = MqCenUtils.IfNull(row["tURL"])
            };
        }

        /// <summary>
        /// The view's address, with QueryID=n added when a query is given; "" for a view the user
        /// may not open.
        /// </summary>
        public string GetViewURL(int viewID, int queryID)
        {
            WebView view = GetView(viewID);
            if (view == null)
                return "";
            if (queryID == 0)
                return view.URL;
            return view.URL + (view.URL.Contains("?") ? "&" : "?") + "QueryID=" + queryID;
        }
    }
}
