/*
 * Writes the Windows account name the request runs under into the response after logging that it
 * was called; a failure is logged instead of reaching the client.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Security.Principal;
using MqUtilsNET;

namespace DashEndpoint
{
    public partial class WarmUp : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                MqEventLog.LogError("WarmUp.aspx initiated");

                string sUser = WindowsIdentity.GetCurrent().Name;
                Response.Write("Dashboard running as "+ sUser);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
