/*
 * Supplies dashboard widget data by running saved queries in session projects and returning XML in
 * the form of a Data element with Item children, each holding a Value and, for grouped results, a
 * Field label. Every public method first passes its project argument through GetProjectName, which
 * turns a "VIEWID<n>" reference into the name of that view's project and leaves anything else
 * unchanged. Queries run through MqQueryEngine with a query style chosen per method, and
 * DashBoardQueryHelper turns the resulting DataSet into XML. Only GetCount catches errors; the
 * other methods let exceptions reach the caller.
 */
using System;
using System.Data;
using System.Linq;
using MqUtilsNET;
using System.Xml.Linq;
using MqCenCore;

namespace MqDashBoard
{
    public class DashBoardDataProviderCensus : IDashBoardDataProvider
    {
        private MqCensusSessionCore _session;

        public DashBoardDataProviderCensus(MqCensusSessionCore session)
        {
            _session = session;
        }

        public XElement GetPercentage(string totalProjectName, int totalQueryID, string subsetProjectName, int subsetQueryID)
        {

            totalProjectName = GetProjectName(totalProjectName);
            subsetProjectName = GetProjectName(subsetProjectName);

            Metrics metrics = new Metrics(_session);
            // The subset comes first here, the reverse of this method's own parameter order.
            decimal dPercentageDecimal = metrics.GetPercentage(subsetProjectName, subsetQueryID, totalProjectName, totalQueryID);
            // decimal.Round with no mode rounds halves to even, so 12.5 becomes 12 and 13.5
            // becomes 14.
            int percentage = (int)decimal.Round(dPercentageDecimal);

            XElement Data = new XElement("Data");
            XElement Item = new XElement("Item", new XElement("Value", percentage));
            Data.Add(Item);
            return Data;
        }

        public XElement GetCountGroupByTop(string ProjectName, int queryID, int groupByFieldID, int TopRecordsLimit, bool ShowOtherColumn)
        {
            ProjectName = GetProjectName(ProjectName);

            MqQueryEngine queryEngine = new MqQueryEngine(_session.OpenProject(ProjectName, false));
            int[] fieldIDs = { groupByFieldID };


            // The query is grouped on the single field, giving one Item per group with its count
            // as Value and the group label as Field.
            XElement queryResultsElement = DashBoardQueryHelper.GetXMLFromDataSet(queryEngine.GetQueryDataSet(queryID, fieldIDs, QueryStyle.GUI));

            // A limit of 0 means no trimming, and the full grouped result is returned.
            if (TopRecordsLimit != 0 )
            {
                int totalcounter = queryResultsElement.Descendants("Item").Count();
                int otherCounter = 0;
                if (totalcounter > TopRecordsLimit)
                {
                    XElement resultXMLData = new XElement("Data");

                    // Items are sorted by count, largest first; the (int) cast throws if a Value
                    // is not an integer.
                    var sortedDescendants = queryResultsElement.Descendants("Item").OrderByDescending((item) => (int)item.Element("Value"));

                    foreach (var item in sortedDescendants.Take(TopRecordsLimit))
                    {
                        XElement Item = new XElement("Item", new XElement("Value", (int)item.Element("Value")), new XElement("Field", item.Element("Field").Value));
                        resultXMLData.Add(Item);
                    }

                    if (ShowOtherColumn)
                    {
                        // The sorted sequence is enumerated again here; counts 50, 30, 10, 5, 5
                        // with a limit of 3 give items 50, 30, 10 and Other with 10.
                        otherCounter = sortedDescendants.Skip(TopRecordsLimit).Sum((n) => (int)n.Element("Value"));
                        XElement ItemOther = new XElement("Item", new XElement("Value", otherCounter), new XElement("Field", "Other"));
                        resultXMLData.Add(ItemOther);
                    }

                    return resultXMLData;
                }
             }
             // Reached when there is no limit or the item count does not exceed it; the query
             // result is returned as built.
             return queryResultsElement;
        }

        public XElement GetCountGroupBy(string ProjectName, int QueryID, int GroupByFieldID)
        {
            ProjectName = GetProjectName(ProjectName);

            // Passing 0 as the limit returns every group with no Other item.
            return GetCountGroupByTop(ProjectName, QueryID, GroupByFieldID, 0, false);
        }

        public XElement GetData(string ProjectName, int QueryID)
        {

            ProjectName = GetProjectName(ProjectName);

            // A one-element array whose only field ID is 0.
            int[] fieldIDs = new int[1];
            MqQueryEngine queryEngine = new MqQueryEngine(_session.OpenProject(ProjectName, false));

            DataSet ds = queryEngine.GetQueryDataSet(QueryID, fieldIDs, QueryStyle.Count);
            return DashBoardQueryHelper.GetXMLFromDataSet(ds);
        }

        /// <summary>
        /// On any failure the error is logged and ds stays null, so the caller gets an empty Data
        /// element and not an exception.
        /// </summary>
        public XElement GetCount(string ProjectName, int QueryID)
        {
            DataSet ds = null;
            try
            {

                ProjectName = GetProjectName(ProjectName);

                int[] fieldIDs = new int[1];
                MqQueryEngine queryEngine = new MqQueryEngine(_session.OpenProject(ProjectName, false));

                ds = queryEngine.GetQueryDataSet(QueryID, fieldIDs, QueryStyle.SelectedCount);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return DashBoardQueryHelper.GetXMLFromDataSet(ds);
        }

        private string GetProjectName(string projectNameOrView)
        {
            string projName = projectNameOrView;

            // The prefix test ignores case, so "ViewID12" resolves view 12; int.Parse throws if
            // the rest is not a number, and an unknown view leaves the argument unchanged.
            if (projectNameOrView.ToUpper().StartsWith("VIEWID"))
            {
                int viewID = int.Parse(projectNameOrView.Substring("VIEWID".Length));
                WebViewsManager webViewsManager = new WebViewsManager(_session);

                WebView view = webViewsManager.GetView(viewID);
                if (view != null)
                {
                    projName = view.Project.Name;
                }

            }

            return projName;
        }

    }
}
