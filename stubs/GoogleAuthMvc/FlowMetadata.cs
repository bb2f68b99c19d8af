// Stands in for Google.Apis.Auth.Mvc (the ASP.NET MVC part of Google's OAuth library, not served
// here): the flow metadata that an application's OAuth flow extends, over the served
// Google.Apis.Auth.
namespace Google.Apis.Auth.OAuth2.Mvc
{
    using Google.Apis.Auth.OAuth2.Flows;
    using System;
    using System.Web.Mvc;

    /// <summary>
    /// IFlowMetadata that to be extended with additional methods that examine the specific user requests.
    /// </summary>
    public abstract class FlowMetadata
    {
        /// <summary>
        /// Gets the URL of a Controller and its Action to handle Authorization flow callbacks.
        /// </summary>
        public virtual string AuthCallback { get { return "url always overwritten by implementation class, like: /AuthCallback/IndexAsync"; } }

        /// <summary>
        /// Returns the unique ID associated with the request that triggered the Authorization flow.
        /// </summary>
        /// <param name="controller">The controller that is handling the user request.</param>
        /// <returns>The unique ID for this flow's user.</returns>
        public abstract string GetUserId(Controller controller);

        /// <summary>
        /// Returns the initialized Authorization flow for the current user.
        /// </summary>
        public abstract IAuthorizationCodeFlow Flow { get; }
    }
}
