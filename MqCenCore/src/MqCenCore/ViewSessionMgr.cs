using System;
using System.Collections.Generic;

using CyneZo;

namespace MqCenCore
{
    /// <summary>
    /// A view opened by a logon: its project, the view and the virtual directory that serves it.
    /// </summary>
    public class ViewSession
    {
        public int ID { get; set; }
        public string ProjectName { get; set; } = "";
        public int ViewID { get; set; }
        public string VDName { get; set; } = "";
        public LogonInfo Logon { get; set; } = new LogonInfo();
    }

    /// <summary>
    /// Logons (tblLogons) and their view sessions (tblViewSessions) in the license store.
    /// </summary>
    public class ViewSessionMgr
    {
        private readonly MqCensusSessionCore _session;

        public ViewSessionMgr()
        {
        }

        public ViewSessionMgr(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// Records a logon of info.LogonName with info.Token (a new token when it has none); info
        /// then carries the logon's ID and token.
        /// </summary>
        public bool Logon(VNDataStore licDb, LogonInfo info)
        {
            if (String.IsNullOrEmpty(info.Token))
                info.Token = Guid.NewGuid().ToString("N");
            int id = licDb.GetTable("tblLogons").GetMax("nID") + 1;
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.Start_Insert("tblLogons");
            st.AddInsertField("nID", id);
            st.AddInsertField("tLogonName", info.LogonName ?? "");
            st.AddInsertField("tToken", info.Token);
            st.AddInsertField("dtLastAccess", DateTime.Now);
            st.FinishInsert();
            if (licDb.ExecuteNonQuery(st) != 1)
                return false;
            info.ID = id;
            return true;
        }

        /// <summary>
        /// Marks the logon info.ID as used now; false when there is no such logon.
        /// </summary>
        public bool UpdateTimestamp(VNDataStore licDb, LogonInfo info)
        {
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.Start_Update("tblLogons");
            st.AddUpdateSet("dtLastAccess", DateTime.Now);
            st.AddEqualCondition("nID", info.ID);
            return licDb.ExecuteNonQuery(st) == 1;
        }

        /// <summary>
        /// The view sessions of the logons holding the token (a logon with none gives one with only
        /// its logon); an empty list for an unknown token.
        /// </summary>
        public List<ViewSession> Find(string token)
        {
            List<ViewSession> result = new List<ViewSession>();
            VNDataStore licDb = SecurityToken.LicenseStore();
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.SelectAll("tblLogons");
            st.AddEqualCondition("tToken", token);
            st.Sort("nID", OrderDirection.Descending);
            foreach (System.Data.DataRow logonRow in licDb.ExecuteQuery(st).Tables[0].Rows)
            {
                LogonInfo logon = new LogonInfo { ID = VNDataRow.GetL(logonRow, "nID"), LogonName = VNDataRow.Get(logonRow, "tLogonName"), Token = VNDataRow.Get(logonRow, "tToken") };
                st = new SQLStatementBuilder();
                st.SelectAll("tblViewSessions");
                st.AddEqualCondition("nLogonID", logon.ID);
                st.Sort("nID");
                System.Data.DataRowCollection rows = licDb.ExecuteQuery(st).Tables[0].Rows;
                foreach (System.Data.DataRow row in rows)
                    result.Add(new ViewSession { ID = VNDataRow.GetL(row, "nID"), ProjectName = VNDataRow.Get(row, "tProjectName"), ViewID = VNDataRow.GetL(row, "nViewID"), VDName = VNDataRow.Get(row, "tVDName"), Logon = logon });
                if (rows.Count == 0)
                    result.Add(new ViewSession { Logon = logon });
            }
            return result;
        }

        /// <summary>
        /// A new view session of from's logon for the view, in the next virtual directory free for
        /// that logon (VirtualDir); null when it cannot be stored.
        /// </summary>
        public ViewSession Create(ViewSession from, WebView view, System.Web.HttpRequestBase request)
        {
            VNDataStore licDb = SecurityToken.LicenseStore();
            ViewSession created = new ViewSession { ProjectName = view.Project.Name, ViewID = view.ID, Logon = from.Logon };
            created.VDName = new VirtualDir(_session).GetNextAvailable(from, null);
            created.ID = licDb.GetTable("tblViewSessions").GetMax("nID") + 1;
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.Start_Insert("tblViewSessions");
            st.AddInsertField("nID", created.ID);
            st.AddInsertField("nLogonID", from.Logon.ID);
            st.AddInsertField("tProjectName", created.ProjectName);
            st.AddInsertField("nViewID", created.ViewID);
            st.AddInsertField("tVDName", created.VDName);
            st.FinishInsert();
            return licDb.ExecuteNonQuery(st) == 1 ? created : null;
        }
    }
}
