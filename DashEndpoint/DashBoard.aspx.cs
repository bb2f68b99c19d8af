/*
 * Builds the dashboard on first load by reading the user's widget preferences, sorting the
 * installed widgets by Position, loading each one's user control from its Path and placing it in
 * one of three column placeholders. Template widgets get their ID, titles, query, field and view
 * settings copied onto a WidgetUserControl first, and other widgets are added as they are. Errors
 * are logged and swallowed, so the page renders whatever columns were filled before the failure.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Xml.Linq;
using MqDashBoard;
using MqUtilsNET;
using MqCenCore;

namespace DashEndpoint
{
    public partial class DashBoard : System.Web.UI.Page
    {

        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                MqEventLog.LogInformation("Loading");
                // On a postback no widgets are loaded, so the controls added by DrawWidgets exist
                // only in the first render of the page.
                if (!Page.IsPostBack)
                {
                    DrawWidgets();
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        public void DrawWidgets()
        {
            try
            {
                // The provider comes from the DashBoardPreferencesProvider setting parsed into the
                // DashBoardProvider enum. A name matching no member makes Enum.Parse throw, which
                // the catch below logs.
                IDashBoardPreferences preferences = DashBoardFactory.CreateDashBoardPreferences((DashBoardProvider)Enum.Parse(typeof(DashBoardProvider), Properties.Settings.Default.DashBoardPreferencesProvider), WebSessionProxy.Get(Context.Request));
                // An empty settings string means there is no saved layout yet, so the configured
                // default layout is stored before the installed widgets are read.
                if (preferences.GetSettingsString() == "")
                    preferences.SetSettingsString(Properties.Settings.Default.DashBoardDefaultSettingsString);

               
                // Sorting on the integer Position fixes the order in which controls are appended
                // within each column. The cast throws if a widget's Position is missing or not
                // numeric.
                var installedWidgetsQuery = from widget in preferences.GetInstalledWidgets().Descendants("UserWidget")
// ReSharper disable once PossibleNullReferenceException
                                            orderby (int)widget.Element("Position") ascending
                                            select widget;

                foreach (var widget in installedWidgetsQuery)
                {
                    string path = widget.Element("Path").Value;
                    if ((bool)widget.Element("TemplateWidget"))
                    {
                        WidgetUserControl userControl = (WidgetUserControl)Page.LoadControl(path);
                        userControl.WidgetID = widget.Element("ID").Value;
                        userControl.WidgetTitle = widget.Element("Title").Value;
                        userControl.WidgetSubTitle = widget.Element("SubTitle").Value;
                        userControl.WidgetQueryID = widget.Element("QueryID").Value;
                        userControl.WidgetSecondaryQueryID = widget.Element("SecondaryQueryID").Value;
                        userControl.WidgetFieldID = widget.Element("FieldID").Value;
                        userControl.WidgetViewID = widget.Element("ViewID").Value;
                        // A Column value other than 1, 2 or 3 matches no placeholder, so the
                        // control is loaded but never shown.
                        AddWidgetUserControlToColumn(userControl, int.Parse(widget.Element("Column").Value));
                    }
                    else
                    {
                        UserControl userControl = (UserControl)Page.LoadControl(path);
                        AddUserControlToColumn(userControl, int.Parse(widget.Element("Column").Value));
                    }
                }
                // Runs only after every widget has been placed; an exception above skips it.
                WebSessionProxy.OnEndRequest(Context.Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        public void AddUserControlToColumn(UserControl userControl, int Column)
        {
            if (Column == 1)
                phColumn1.Controls.Add(userControl);
            if (Column == 2)
                phColumn2.Controls.Add(userControl);
            if (Column == 3)
                phColumn3.Controls.Add(userControl);
        }

        public void AddWidgetUserControlToColumn(WidgetUserControl userControl, int Column)
        {
            if (Column == 1)
                phColumn1.Controls.Add(userControl);
            if (Column == 2)
                phColumn2.Controls.Add(userControl);
            if (Column == 3)
                phColumn3.Controls.Add(userControl);
        }

        /// <summary>
        /// Adds a fixed width for each non-empty column. For example, widgets only in columns 1 and
        /// 3 give 500 + 370 = 870, and a page with no widgets gives 0.
        /// </summary>
        public int GetContainerWidth()
        {
            int result = 0;
            if (phColumn1.Controls.Count > 0)
                result += 500;
            if (phColumn2.Controls.Count > 0)
                result += 370;
            if (phColumn3.Controls.Count > 0)
                result += 370;
            return result;
        }

        protected override void OnUnload(EventArgs e)
        {
            MqEventLog.LogInformation("OnUnload dashboard");
            base.OnUnload(e);
        }
    }
}
