using System;
using System.Security.Principal;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

using MqCenCore;
using MqDBTools404;
using MqUtilsNET;

namespace ServiceCensusCore
{
    /// <summary>
    /// The web service: routes, filters, the values the controllers read from GlobalVariables, and
    /// who a request comes from.
    /// </summary>
    public class MvcApplication : HttpApplication
    {
        protected void Application_Start()
        {
            GlobalFilters.Filters.Add(new HandleErrorAttribute());
            // Every action needs an authenticated caller unless it is marked [AllowAnonymous].
            GlobalFilters.Filters.Add(new AuthorizeAttribute());
            ModelBinders.Binders.Add(typeof(FieldValue), new FieldValueModelBinder());
            RegisterRoutes(RouteTable.Routes);
            LoadGlobalVariables();
        }

        public static void RegisterRoutes(RouteCollection routes)
        {
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            routes.MapMvcAttributeRoutes();
            routes.MapRoute("Default", "{controller}/{action}/{id}", new { controller = "Logon", action = "Index", id = UrlParameter.Optional });
        }

        /// <summary>
        /// The license store (the server of the settings file) and the settings read as
        /// GlobalVariables, from a session of the service logon-info file's user.
        /// </summary>
        private static void LoadGlobalVariables()
        {
            GlobalVariables.Set("LicConStr", SQLServerManager.ConnectionString(""));
            try
            {
                VNLogonInfoFile logon = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                MqCensusSessionCore session = new MqCensusSessionCore();
                if (session.OpenTrustedSession(logon.User, logon.CenSessionFile))
                {
                    foreach (ConfigurationItemManager.Setting setting in new[] { ConfigurationItemManager.Setting.SU_VNLOCALE, ConfigurationItemManager.Setting.AzureADAuthenticationEnabled })
                        GlobalVariables.Set(setting.ToString(), session.Settings.GetSettingValue(setting));
                    session.CloseSession();
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// A request whose token (SecurityToken) belongs to a logon to the views that has not
        /// expired comes from that logon's user.
        /// </summary>
        protected void Application_AuthenticateRequest(object sender, EventArgs e)
        {
            try
            {
                ExternalLogonInfo info = new ExternalLogonInfo();
                if (SecurityToken.IsValidNotExpired(new HttpRequestWrapper(Request), info))
                    Context.User = new GenericPrincipal(new GenericIdentity(info.UserName, SecurityToken.NAME), new string[0]);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }

    /// <summary>
    /// Binds a field value sent as {FieldID, Value}: the value is kept as the text sent.
    /// </summary>
    public class FieldValueModelBinder : DefaultModelBinder
    {
        protected override void BindProperty(ControllerContext controllerContext, ModelBindingContext bindingContext, System.ComponentModel.PropertyDescriptor propertyDescriptor)
        {
            if (propertyDescriptor.Name != "Value")
            {
                base.BindProperty(controllerContext, bindingContext, propertyDescriptor);
                return;
            }
            ValueProviderResult value = bindingContext.ValueProvider.GetValue(CreateSubPropertyName(bindingContext.ModelName, "Value"));
            if (value != null)
                propertyDescriptor.SetValue(bindingContext.Model, value.AttemptedValue);
        }
    }
}
