/*
 * Serves dashboard widget data through a Census provider bound to a session that the constructor
 * opens itself, as the user named in the service logon-info file. Construction throws when that
 * session cannot be opened, so every instance holds an open session. Each data method forwards its
 * arguments unchanged and returns the Census provider's element.
 */
using System;
using System.Xml.Linq;
using MqCenCore;

namespace MqDashBoard
{
    /// <summary>
    /// Widget data read with a session of its own, opened as the user of the service logon-info
    /// file, rather than the caller's web session. The data are those of the Census provider.
    /// </summary>
    public class DashBoardDataProviderSQL : IDashBoardDataProvider
    {
        /// <summary>
        /// Created once per instance over the session opened as the service user; all five data
        /// calls share it.
        /// </summary>
        private readonly DashBoardDataProviderCensus _census;

        public DashBoardDataProviderSQL()
        {
            // The logon file gives both the user and the session file that OpenTrustedSession
            // takes.
            VNLogonInfoFile logon = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            MqCensusSessionCore session = new MqCensusSessionCore();
            // A false result ends construction here, before _census is set.
            if (!session.OpenTrustedSession(logon.User, logon.CenSessionFile))
                throw new InvalidOperationException("DashBoardDataProviderSQL: no session for user " + logon.User);
            _census = new DashBoardDataProviderCensus(session);
        }

        public XElement GetPercentage(string totalProjectName, int totalQueryID, string subsetProjectName, int subsetQueryID)
        {
            return _census.GetPercentage(totalProjectName, totalQueryID, subsetProjectName, subsetQueryID);
        }

        public XElement GetCountGroupBy(string ProjectName, int QueryID, int GroupByFieldID)
        {
            return _census.GetCountGroupBy(ProjectName, QueryID, GroupByFieldID);
        }

        public XElement GetCountGroupByTop(string ProjectName, int queryID, int groupByFieldID, int TopRecordsLimit, bool ShowOtherColumn)
        {
            return _census.GetCountGroupByTop(ProjectName, queryID, groupByFieldID, TopRecordsLimit, ShowOtherColumn);
        }

        public XElement GetCount(string ProjectName, int QueryID)
        {
            return _census.GetCount(ProjectName, QueryID);
        }

        public XElement GetData(string ProjectName, int QueryID)
        {
            return _census.GetData(ProjectName, QueryID);
        }
    }
}
