// Stands in for Microsoft.Owin and Microsoft.Owin.Host.SystemWeb (no registry serves them): the
// OWIN context of an ASP.NET request as the web service's controllers read it (request cookies,
// the signed-in user, sign-out). Identities are those the application's own pipeline signs in; a
// cookie-kept identity is signed out by expiring the cookie named after its authentication type.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Web;

using Microsoft.Owin;
using Microsoft.Owin.Security;

namespace Microsoft.Owin
{
    /// <summary>
    /// The OWIN view of one request.
    /// </summary>
    public class OwinContext
    {
        public OwinContext(HttpContextBase context)
        {
            Request = new OwinRequest(context.Request);
            Authentication = new AuthenticationManager(context);
        }

        public OwinRequest Request { get; }
        public AuthenticationManager Authentication { get; }
    }

    public class OwinRequest
    {
        public OwinRequest(HttpRequestBase request)
        {
            Cookies = new RequestCookieCollection(request.Cookies);
        }

        public RequestCookieCollection Cookies { get; }
    }

    /// <summary>
    /// The request's cookies by name.
    /// </summary>
    public class RequestCookieCollection : IEnumerable<KeyValuePair<string, string>>
    {
        private readonly HttpCookieCollection _cookies;

        public RequestCookieCollection(HttpCookieCollection cookies)
        {
            _cookies = cookies;
        }

        public string this[string key] => _cookies[key]?.Value;

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
        {
            return _cookies.AllKeys.Select(k => new KeyValuePair<string, string>(k, _cookies[k].Value)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

namespace Microsoft.Owin.Security
{
    public class AuthenticationDescription
    {
        public string AuthenticationType { get; set; }
    }

    /// <summary>
    /// Who the request is signed in as, and signing out.
    /// </summary>
    public class AuthenticationManager
    {
        private readonly HttpContextBase _context;

        public AuthenticationManager(HttpContextBase context)
        {
            _context = context;
        }

        public ClaimsPrincipal User => _context.User as ClaimsPrincipal ?? new ClaimsPrincipal(new ClaimsIdentity());

        /// <summary>
        /// The authentication types the request is signed in with.
        /// </summary>
        public IEnumerable<AuthenticationDescription> GetAuthenticationTypes()
        {
            IIdentity identity = _context.User?.Identity;
            return identity != null && identity.IsAuthenticated ? new[] { new AuthenticationDescription { AuthenticationType = identity.AuthenticationType } } : new AuthenticationDescription[0];
        }

        /// <summary>
        /// Expires the cookie of each authentication type and leaves the request anonymous.
        /// </summary>
        public void SignOut(params string[] authenticationTypes)
        {
            foreach (string type in authenticationTypes)
                _context.Response.Cookies.Add(new HttpCookie(type, "") { HttpOnly = true, Expires = System.DateTime.Now.AddDays(-1) });
            _context.User = new ClaimsPrincipal(new ClaimsIdentity());
        }
    }
}

namespace System.Web
{
    public static class HttpContextBaseExtensions
    {
        public static OwinContext GetOwinContext(this HttpContextBase context)
        {
            return new OwinContext(context);
        }

        public static OwinContext GetOwinContext(this HttpRequestBase request)
        {
            return new OwinContext(request.RequestContext.HttpContext);
        }
    }
}
