/*
 * Returns the security token that MqCenCore.SecurityToken.Get produces for the current request;
 * AllowAnonymous lets callers reach it without being authenticated.
 */
using MqCenCore;
using System;
using System.Web;
using System.Web.Mvc;

namespace ServiceCensusCore.Controllers
{
    public class TokenCreatorController : Controller
    {
        [AllowAnonymous]
        public string Index()
        {
            return MqCenCore.SecurityToken.Get(Request);
        }
    }
}
