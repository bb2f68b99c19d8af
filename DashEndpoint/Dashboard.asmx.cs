/*
 * Serves session-enabled web methods for the dashboard's widgets and layout editing. Each data
 * method parses its Provider argument into a DashBoardProvider, builds a data provider from the
 * factory with the request's web session, passes its other arguments through unchanged and returns
 * the provider's XElement as XML. The two layout methods use the preferences provider named in
 * configuration instead: each rebuilds a DashBoardLayout and writes its settings string back.
 * Every method logs its call, and any exception is logged and rethrown to the caller.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.Services;
using System.Web.Script.Serialization;
using System.Xml.Linq;
using System.Web.Script.Services;
using MqDashBoard;
using MqCenCore;
using MqUtilsNET;

namespace DashEndpoint
{
    /// <summary>
    /// Publishes the service under its XML namespace and declares WS-I Basic Profile 1.1
    /// conformance; ToolboxItem(false) keeps it out of the designer toolbox.
    /// </summary>
    [WebService(Namespace = "http://dashboard-services.example/webservices/dashboard/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class Dashboard : System.Web.Services.WebService
    {
        // The WebService Endpoint implementation

        [WebMethod(EnableSession = true)]
        [ScriptMethod(ResponseFormat = ResponseFormat.Xml)]
        public XElement GetPercentage(
                   string Provider,
                   string TotalProjectName,
                   int TotalQueryID,
                   string SubsetProjectName,
                   int SubsetQueryID
                   )
        {
            // Passes the total and subset project and query pairs to the provider's GetPercentage
            // and returns its XML as built.
            try
            {
                MqEventLog.LogInformation("Dashboard.asmx GetPercentage called");
                // An unknown Provider name makes Enum.Parse throw an ArgumentException, which is
                // logged and rethrown, so the client receives a fault rather than empty data.
                IDashBoardDataProvider provider = DashBoardFactory.CreateDashBoardDataProvider((DashBoardProvider)Enum.Parse(typeof(DashBoardProvider), Provider), WebSessionProxy.Get(Context.Request));
                return provider.GetPercentage(TotalProjectName,
                                                 TotalQueryID,
                                                 SubsetProjectName,
                                                 SubsetQueryID);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Error);
                throw ex;
            }
        }

        /// <summary>
        /// Passes the project, query and group-by field ID to the provider's GetCountGroupBy.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(ResponseFormat = ResponseFormat.Xml)]
        public XElement GetCountGroupBy(
           string Provider,
           string ProjectName,
           int QueryID,
           int GroupByFieldID
           )
        {
            try
            {
                MqEventLog.LogInformation("Dashboard.asmx GetCountGroupBy called");
                IDashBoardDataProvider provider = DashBoardFactory.CreateDashBoardDataProvider((DashBoardProvider)Enum.Parse(typeof(DashBoardProvider), Provider), WebSessionProxy.Get(Context.Request));
                return provider.GetCountGroupBy(ProjectName,
                                                QueryID,
                                                GroupByFieldID
                                                );
            }
            catch (Exception ex)
            {
                // Failures here are logged at Information level, while the other methods use Error
                // or the single-argument overload.
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Information);
                throw ex;
            }
        }

        /// <summary>
        /// Same as GetCountGroupBy, plus a limit on records and a flag for an extra column; how
        /// those two are applied is left to the provider.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(ResponseFormat = ResponseFormat.Xml)]
        public XElement GetCountGroupByTop(
           string Provider,
           string ProjectName,
           int QueryID,
           int GroupByFieldID,
           int TopRecordsLimit,
           bool ShowOtherColumn
           )
        {
            try
            {
                MqEventLog.LogInformation("Dashboard.asmx GetCountGroupByTop called");
                IDashBoardDataProvider provider = DashBoardFactory.CreateDashBoardDataProvider((DashBoardProvider)Enum.Parse(typeof(DashBoardProvider), Provider), WebSessionProxy.Get(Context.Request));
                return provider.GetCountGroupByTop(ProjectName,
                                                QueryID,
                                                GroupByFieldID,
                                                TopRecordsLimit,
                                                ShowOtherColumn
                                                );
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Error);
                throw ex;
            }
        }

        /// <summary>
        /// Writes the provider's whole result element to the event log before returning it, so
        /// every call logs the returned XML.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(ResponseFormat = ResponseFormat.Xml)]
        public XElement GetCount(
           string Provider,
           string ProjectName,
           int QueryID
           )
        {
            try
            {
                MqEventLog.LogInformation("Dashboard.asmx GetCount called");
                IDashBoardDataProvider provider = DashBoardFactory.CreateDashBoardDataProvider((DashBoardProvider)Enum.Parse(typeof(DashBoardProvider), Provider), WebSessionProxy.Get(Context.Request));
                var count = provider.GetCount(ProjectName, QueryID);
                MqEventLog.LogInformation(count.ToString());
                return count;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                throw ex;
            }
            
        }

        /// <summary>
        /// Passes the project and query to the provider's GetData and returns the XML unchanged.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(ResponseFormat = ResponseFormat.Xml)]
        public XElement GetData(
            string Provider,
            string ProjectName,
            int QueryID
            )
        {
            try
            {
                MqEventLog.LogInformation("Dashboard.asmx GetData called");
                IDashBoardDataProvider provider = DashBoardFactory.CreateDashBoardDataProvider((DashBoardProvider)Enum.Parse(typeof(DashBoardProvider), Provider), WebSessionProxy.Get(Context.Request));
                return provider.GetData(ProjectName, QueryID);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Error);
                throw ex;
            }
        }				
        [WebMethod(EnableSession = true)]
        public void UpdateWidgets(string AddWidgetIDs, string RemoveWidgetIDs)
        {
            try
            {
                MqEventLog.LogInformation("Dashboard.asmx UpdateWidgets called");
                IDashBoardPreferences preferences = DashBoardFactory.CreateDashBoardPreferences((DashBoardProvider)Enum.Parse(typeof(DashBoardProvider), Properties.Settings.Default.DashBoardPreferencesProvider), WebSessionProxy.Get(Context.Request));
                // The layout is parsed from the stored settings, edited in memory and stored again
                // only by SetSettingsString at the end. If removal or addition throws, this call
                // leaves the stored preferences as they were. AddWidgets receives the
                // available-widgets XML along with the ID string.
                DashBoardLayout layout = new DashBoardLayout(preferences.GetSettingsString());
                layout.RemoveWidgets(RemoveWidgetIDs);
                layout.AddWidgets(AddWidgetIDs, preferences.GetAvailableWidgets());
                preferences.SetSettingsString(layout.GetSettingsString());
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Error);
                throw ex;
            }
        }

        [WebMethod(EnableSession = true)]
        public void UpdateWidgetLocations(string SettingsString)
        {
            try
            {
                MqEventLog.LogInformation("Dashboard.asmx UpdateWidgetLocations called");
                // The client's string is parsed and reserialized rather than stored as sent, so
                // only what DashBoardLayout reads and writes back is saved. A string the parser
                // rejects throws before the preferences are created.
                DashBoardLayout layout = new DashBoardLayout(SettingsString);
                string Settings = layout.GetSettingsString();
                IDashBoardPreferences preferences = DashBoardFactory.CreateDashBoardPreferences((DashBoardProvider)Enum.Parse(typeof(DashBoardProvider), Properties.Settings.Default.DashBoardPreferencesProvider), WebSessionProxy.Get(Context.Request));
                preferences.SetSettingsString(Settings);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Error);
                throw ex;
            }
        }
    }

}
