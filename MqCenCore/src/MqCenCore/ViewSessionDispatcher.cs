using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Web;

using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// A deep link to a view: the view's name (query key View) and the caller's token (the VNToken
    /// header or cookie, if any); the rest of the query goes on to the view.
    /// </summary>
    public class WebViewURL
    {
        public const string QS_VIEW = "View";

        public WebViewURL(HttpRequestBase request)
        {
            ViewName = request.QueryString[QS_VIEW] ?? "";
            Token = request.Headers[SecurityToken.NAME];
            if (String.IsNullOrEmpty(Token))
                Token = request.Cookies[SecurityToken.NAME]?.Value ?? "";
        }

        public string ViewName { get; }
        public string Token { get; }

        /// <summary>
        /// The view of that name (any case) in tblWebViews, or null.
        /// </summary>
        public WebView GetView(MqCensusSessionCore session)
        {
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.SelectAll("tblWebViews");
            st.AddEqualCondition("tName", ViewName);
            VNDataRow row = session.DataStore(VNDataStore.DataStoreType.cenDef).GetRow(st);
            if (row == null)
                return null;
            return new WebView(session.Projects.Get(row.GetL("nProjectID")), row.GetL("nID"));
        }

        /// <summary>
        /// The query to hand to the view: qs without the view's name (qs as it is when there is no
        /// view).
        /// </summary>
        public string BuildQSLinkToView(string qs, WebView view)
        {
            if (view == null)
                return qs;
            NameValueCollection values = HttpUtility.ParseQueryString(qs);
            values.Remove(QS_VIEW);
            return values.ToString();
        }
    }

    /// <summary>
    /// The virtual directories of the classic site that serve views: "connect", then "connect2",
    /// "connect3", … A logon's views each get their own directory, so each keeps its own session.
    /// </summary>
    public class VirtualDir
    {
        public const string BASE_NAME = "connect";
        private readonly MqCensusSessionCore _session;

        public VirtualDir(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// The first directory that none of the view sessions of the logon's token uses; inUse gives
        /// those sessions, or null to look them up.
        /// </summary>
        public string GetNextAvailable(ViewSession session, List<ViewSession> inUse)
        {
            if (inUse == null)
                inUse = String.IsNullOrEmpty(session.Logon.Token) ? new List<ViewSession>() : new ViewSessionMgr(_session).Find(session.Logon.Token);
            HashSet<string> used = new HashSet<string>(inUse.Select(s => s.VDName), StringComparer.OrdinalIgnoreCase);
            string name = BASE_NAME;
            for (int n = 2; used.Contains(name); n++)
                name = BASE_NAME + n;
            return name;
        }
    }

    /// <summary>
    /// The address of a view session: the view's page under the session's virtual directory, on
    /// the host the request came to.
    /// </summary>
    public class ViewSessionDispatcher
    {
        private readonly MqCensusSessionCore _session;
        private readonly HttpRequest _request;

        public ViewSessionDispatcher(MqCensusSessionCore session, HttpRequest request)
        {
            _session = session;
            _request = request;
        }

        /// <summary>
        /// The view's page in the session's directory, with qs added.
        /// </summary>
        public string URL(WebView view, ViewSession session, string qs)
        {
            string url = _request.Url.GetLeftPart(UriPartial.Authority) + "/" + session.VDName + "/" + view.URL.TrimStart('/');
            if (!String.IsNullOrEmpty(qs))
                url += (url.Contains("?") ? "&" : "?") + qs;
            return url;
        }

        /// <summary>
        /// The page of the session's own view, with qs added.
        /// </summary>
        public string URL(ViewSession session, string qs)
        {
            return URL(new WebView(_session.Projects.Get(session.ProjectName), session.ViewID), session, qs);
        }
    }
}
