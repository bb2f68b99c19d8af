/*
 * On first load, lists every available widget with a button state and binds the list to a
 * repeater. The state comes from comparing the available-widgets XML with the installed widgets
 * parsed from the stored settings string. A widget whose Optional element is false is shown as
 * required and disabled, an installed optional widget gets a remove button, and the rest get an
 * add button. These tags are added straight into the XML elements, and the repeater is bound to a
 * projection of them sorted by title.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using MqDashBoard;
using MqCenCore;
using System.Xml.Linq;

namespace DashEndpoint
{
    public partial class WidgetLibrary : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!Page.IsPostBack)
            {
                // Get the current layout and available widgets from the dashboard preferences 
                IDashBoardPreferences preferences = DashBoardFactory.CreateDashBoardPreferences((DashBoardProvider)Enum.Parse(typeof(DashBoardProvider), Properties.Settings.Default.DashBoardPreferencesProvider), WebSessionProxy.Get(Context.Request));
                List<InstalledWidget> installedWidgets = new DashBoardLayout(preferences.GetSettingsString()).InstalledWidgets;
                XElement xeWidgets = preferences.GetAvailableWidgets();
                //Add a "buttonClass" element to each widget with the class name based on whether the widget has been installed or is optional.
                foreach (var UserWidget in xeWidgets.Descendants("UserWidget"))
                {
                    // The ID must be an integer because it is matched against
                    // InstalledWidget.WidgetID; a missing or non-numeric ID throws, and this
                    // handler has no catch.
                    int iWidgetID = int.Parse(UserWidget.Element("ID").Value);
                    // Check if the widget is in the InstalledWidget collection and select it if so.
                    InstalledWidget curWidget = installedWidgets.FirstOrDefault(n => n.WidgetID == iWidgetID);

                    // Optional is checked before installation, so a required widget shows as
                    // Required even when it is installed. bool.Parse accepts only "true" or
                    // "false", ignoring case and surrounding whitespace.
                    if (bool.Parse(UserWidget.Element("Optional").Value) == false)
                    {
                        UserWidget.Add(new XElement("buttonClass", "libWidgetButtonDisabled"));
                        UserWidget.Add(new XElement("buttonTitle", "Required"));
                        UserWidget.Add(new XElement("Status", "Required"));
                        // Every branch builds the same buttonID, so a widget with ID 15 gets
                        // ControlWidget15 whatever its state.
                        UserWidget.Add(new XElement("buttonID", "ControlWidget" + UserWidget.Element("ID").Value));
                    }
                    else if (curWidget != null)
                    {
                        UserWidget.Add(new XElement("buttonClass", "libWidgetButtonUninstall"));
                        UserWidget.Add(new XElement("buttonTitle", "Remove"));
                        UserWidget.Add(new XElement("Status", "Remove"));
                        UserWidget.Add(new XElement("buttonID", "ControlWidget" + UserWidget.Element("ID").Value));
                    }
                    else
                    {
                        UserWidget.Add(new XElement("buttonClass", "libWidgetButtonInstall"));
                        UserWidget.Add(new XElement("buttonTitle", "Add"));
                        UserWidget.Add(new XElement("Status", "Add"));
                        UserWidget.Add(new XElement("buttonID", "ControlWidget" + UserWidget.Element("ID").Value));
                    }
                }
                //Create a fresh widget collection from xeWidgets.Descendants("UserWidget")
                var query = from item in xeWidgets.Descendants("UserWidget")
// ReSharper disable once PossibleNullReferenceException
                            orderby item.Element("Title").Value ascending
                            select new { Title = item.Element("Title").Value, 
                                LibraryImage = item.Element("LibraryImage").Value, 
                                Description = item.Element("Description").Value, 
                                buttonClass = item.Element("buttonClass").Value, 
                                buttonTitle = item.Element("buttonTitle").Value, 
                                Status = item.Element("Status").Value, 
                                buttonID = item.Element("buttonID").Value };

                // ToList runs the title-sorted query once, after the loop has added the button
                // elements it reads. A widget missing Title, LibraryImage or Description throws
                // here.
                rptLibraryWidgets.DataSource = query.ToList();
                rptLibraryWidgets.DataBind();
                // Reached only on a first load whose binding succeeded, the same way
                // DashBoard.DrawWidgets ends.
                WebSessionProxy.OnEndRequest(Context.Request);
            }
        }

        protected override void OnUnload(EventArgs e)
        {            
            base.OnUnload(e);
        }
    }
}
