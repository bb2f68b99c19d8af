// Stands in for Google.Apis.Auth.Mvc (the ASP.NET MVC part of Google's OAuth library, not served
// here): the action filter that hands the authorization callback's query to the action, over the
// served Google.Apis.Auth.
using System.Collections.Specialized;
using System.Linq;
using System.Web.Mvc;
using Google.Apis.Auth.OAuth2.Responses;

namespace Google.Apis.Auth.OAuth2.Mvc.Filters
{
    /// <summary>
    /// Sets the action's "authorizationCode" parameter to the authorization code response (code,
    /// state, error, error_description, error_uri) read from the request's query.
    /// </summary>
    public class AuthorizationCodeActionFilter : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            NameValueCollection query = filterContext.HttpContext.Request.QueryString;
            filterContext.ActionParameters["authorizationCode"] = new AuthorizationCodeResponseUrl(query.AllKeys.Where(k => k != null).ToDictionary(k => k, k => query[k]));
            base.OnActionExecuting(filterContext);
        }
    }
}
