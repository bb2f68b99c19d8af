/*
 * Redirects a request for a view's localization script to a JavaScript resource file under
 * "/connect", picked by the configured default locale. Returns empty content if anything throws.
 */
using System;
using System.Web.Mvc;
using MqCenCore;
using MqUtilsNET;

namespace ServiceCensusCore.Controllers
{
	public class ViewUIController : Controller
	{
		[HttpGet]
		public ActionResult GetResources(string view)
		{
			try
			{
				MqEventLog.LogInformation("ViewUIController.GetResources, View:" + view,MqEventLog.EventLogLevel.Detail_02,"GetResources");
				WebSessionHelper.OnRequestLogVerbose(HttpContext.Request);
				// The default culture comes from the SU_VNLOCALE global setting, not from the
				// request.
				var defaultCulture = GlobalVariables.Get(ConfigurationItemManager.Setting.SU_VNLOCALE.ToString());
				defaultCulture = Localization.ExtractCulture(defaultCulture);
				// The extracted culture is used both as the folder name and inside the file name
				// "Resourcesv.<culture>.js".
				return Redirect(URI.Combine("/connect", view, "localization", defaultCulture, "Resourcesv." + defaultCulture + ".js"));
			}
			catch (Exception exc)
			{
				MqEventLog.LogError(exc);
				return Content("");
			}
		}
	}
}
