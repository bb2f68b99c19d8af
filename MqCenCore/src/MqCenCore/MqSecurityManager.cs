using System;

using CyneZo;

namespace MqCenCore
{
    /// <summary>
    /// Which objects of a project (widgets, views, ...) the session's user may use. An object is
    /// open to every user unless tblObjectSecurity (definitions store) has rows for it; then only
    /// users whose Security_Type is listed there may use it.
    /// </summary>
    public class MqSecurityManager
    {
        /// <summary>
        /// The kinds of objects that security rows name (nFeature).
        /// </summary>
        public enum SecurityFeature
        {
            Widget = 1,
            View = 2,
            Query = 3
        }

        private readonly VNProject _project;

        public MqSecurityManager(VNProject project)
        {
            _project = project;
        }

        /// <summary>
        /// SQL that selects the rows of the project's table (all columns; nID, the first column of the object tables, first) that the
        /// user may use, ordered by nID.
        /// </summary>
        public string GetAvailableObjectsSQL(SecurityFeature feature)
        {
            return GetAvailableObjectsSQL(_project.Session, _project.MainTable, feature);
        }

        /// <summary>
        /// The same for a table of the session's objects that is no project's records table.
        /// </summary>
        internal static string GetAvailableObjectsSQL(MqCensusSessionCore session, string objectTable, SecurityFeature feature)
        {
            DtsRecord user = session.Projects.GetUsersProject().Records.GetRecord(session.GetUserID());
            int securityType = user == null ? 0 : user.GetFieldValueL(UserAccount.DtsFields.Security_Type);
            string security = "[" + session.DataStore(VNDataStore.DataStoreType.cenDef).DatabaseName + "].[tblObjectSecurity]";
            return String.Format("SELECT * FROM {0} WHERE {0}.[nID] NOT IN (SELECT [nObjectID] FROM {1} WHERE [nFeature] = {2})" +
                " OR {0}.[nID] IN (SELECT [nObjectID] FROM {1} WHERE [nFeature] = {2} AND [nSecurityType] = {3}) ORDER BY {0}.[nID]",
                "[" + objectTable + "]", security, (int)feature, securityType);
        }
    }
}
