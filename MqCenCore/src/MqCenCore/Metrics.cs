namespace MqCenCore
{
    /// <summary>
    /// Figures computed from the records that saved queries select.
    /// </summary>
    public class Metrics
    {
        private readonly MqCensusSessionCore _session;

        public Metrics(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// The subset query's records as a percentage (0 to 100, unrounded) of the total query's;
        /// 0 when the total query selects nothing.
        /// </summary>
        public decimal GetPercentage(string subsetProjectName, int subsetQueryID, string totalProjectName, int totalQueryID)
        {
            int total = new MqQueryEngine(_session.OpenProject(totalProjectName, false)).GetCount(totalQueryID);
            if (total == 0)
                return 0;
            int subset = new MqQueryEngine(_session.OpenProject(subsetProjectName, false)).GetCount(subsetQueryID);
            return 100m * subset / total;
        }
    }
}
