/*
 * Declares a web service under its own XML namespace with a WS-I Basic Profile 1.1 binding, but it
 * defines no web methods and so exposes no operations.
 */
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using MqCenCore;
using System.Web.Script.Services;
using System.Web.Script.Serialization;
using System.ComponentModel;

namespace DashEndpoint
{
    [WebService(Namespace = "http://dashboard-services.example/webservices/mqcencoreweb/mqcensession/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class MqCenSession : System.Web.Services.WebService
    {

        
    }
}
