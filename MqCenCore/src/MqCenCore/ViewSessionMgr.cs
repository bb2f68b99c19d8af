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
    }
}
