using System;
using System.Runtime.InteropServices;
using MqUtilsNET;

namespace MqDBTools404
{
    /// <summary>
    /// Server administration: log in to the server, then to one database, and run statements.
    /// The server and its account come from SQLServerManager's settings file; the server name a
    /// caller gives is only logged.
    /// </summary>
    [ComVisible(true)]
    [Guid("AC25F5FA-4227-11D4-9703-00105AA730A1")]
    public class CMqSQLServer
    {
        private CMqDataStore _store;

        public bool LogInSA(ref string sMsg, ref string sServer, ref bool bFlag)
        {
            return LogInTo("", ref sMsg, sServer);
        }

        public bool LogIn(ref string sUser, ref string sPassword, ref string sDatabase, ref string sServer)
        {
            string msg = "";
            return LogInTo(sDatabase, ref msg, sServer);
        }

        private bool LogInTo(string database, ref string sMsg, string server)
        {
            try
            {
                _store = new CMqDataStore(SQLServerManager.ConnectionString(database));
                _store.Open().Dispose();
                return true;
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
                MqEventLog.LogError("CMqSQLServer, log in to " + server + " failed: " + ex.Message);
                _store = null;
                return false;
            }
        }

        /// <summary>
        /// The first column of the first row as a number; -1 when the statement fails.
        /// </summary>
        public int RunStoredProcedureOneResult(ref string sSql, ref string sMsg)
        {
            try
            {
                return MqCenUtils.IfNullL(_store.ExecuteScalar(sSql));
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
                MqEventLog.LogError(ex);
                return -1;
            }
        }

        public bool RunStoredProcedureNoResults(ref string sSql, ref bool bFlag, ref int nRecordsAffected, ref int nErr)
        {
            try
            {
                nRecordsAffected = _store.ExecuteNonQuery(sSql);
                return true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                nErr = 1;
                return false;
            }
        }
    }
}
