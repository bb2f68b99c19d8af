/*
 * Calls WebSessionProxy.CloseAll on the current ASP.NET session as the page loads and does nothing
 * else.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace DashEndpoint
{
    public partial class KillSession : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            MqCenCore.WebSessionProxy.CloseAll(Session);
        }
    }
}
