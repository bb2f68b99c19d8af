/*
 * Code-behind for WidgetQuickLinks, with an empty Page_Load that leaves all behavior to the
 * WidgetUserControl base class.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using MqDashBoard;

namespace DashEndpoint.WidgetComponents
{
    public partial class WidgetQuickLinks : WidgetUserControl
    {
        protected void Page_Load(object sender, EventArgs e)
        {

        }
    }
}
