using System.Xml.Linq;

namespace MqDashBoard
{
    /// <summary>
    /// Widget data as &lt;Data&gt;&lt;Item&gt;&lt;Value/&gt;[&lt;Field/&gt;]&lt;/Item&gt;...&lt;/Data&gt;.
    /// Project names may be "VIEWID&lt;n&gt;" references to a web view's project.
    /// </summary>
    public interface IDashBoardDataProvider
    {
        XElement GetPercentage(string totalProjectName, int totalQueryID, string subsetProjectName, int subsetQueryID);

        XElement GetCountGroupBy(string ProjectName, int QueryID, int GroupByFieldID);

        XElement GetCountGroupByTop(string ProjectName, int queryID, int groupByFieldID, int TopRecordsLimit, bool ShowOtherColumn);

        XElement GetCount(string ProjectName, int QueryID);

        XElement GetData(string ProjectName, int QueryID);
    }
}
