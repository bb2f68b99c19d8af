/*
 * Turns a request that names a view into a redirect URL. Index sends the browser to whatever
 * GetRedirectURL builds. That method opens a trusted census session from the service logon info
 * file, resolves the requested view, and looks up view sessions by the request's token. A session
 * for the same project and view is reused; otherwise a new one is created from the first session
 * found for the token. When any step fails or is missing, the result stays empty and falls back to
 * the logon page plus the query string. GetNextVD separately asks a VirtualDir for the next
 * available name for a user.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;
using MqCenCore;
using MqUtilsNET;
using ServiceCensusCore.RequestEntities;

namespace ServiceCensusCore.Controllers
{
	public class URLDispatcherController : Controller
	{
		/// <summary>
		/// Fallback target. It already contains a "?", so any query string is appended after
		/// "&amp;".
		/// </summary>
		private static string baseRedirURL = "/connect/logon.asp?UD=1";

		public RedirectResult Index()
		{
			return this.Redirect(this.GetRedirectURL());
		}

		private string GetRedirectURL()
		{
			// Stays empty unless a view session URL is built, and every failure path relies on
			// that to reach the fallback below.
			string result = "";
			// Read before anything else, so the fallback keeps the caller's parameters even if a
			// later step throws.
			string queryString = "";
			try
			{
				queryString = this.Request.QueryString.ToString();
				WebViewURL webViewURL = new WebViewURL(this.Request);
				MqEventLog.LogInformation("wvURL.ViewName=" + webViewURL.ViewName, MqEventLog.EventLogLevel.Detail_02, "GetRedirectURL");
				if (webViewURL.ViewName != "")
				{
					MqCensusSessionCore session = new MqCensusSessionCore();
					VNLogonInfoFile logonInfoFile = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
					if (session.OpenTrustedSession(logonInfoFile.User, logonInfoFile.CenSessionFile, "<trusted-session-key>"))
					{
						WebView redirToView = webViewURL.GetView(session);
						// From here on, the fallback uses this rebuilt query string that links to
						// the resolved view, not the raw one.
						queryString = webViewURL.BuildQSLinkToView(Request.QueryString.ToString(), redirToView);
						ViewSessionMgr viewSessionMgr = new ViewSessionMgr(session);
						if (!string.IsNullOrEmpty(webViewURL.Token))
						{
							List<ViewSession> viewSessions = viewSessionMgr.Find(webViewURL.Token);
							if (viewSessions != null && viewSessions.Count > 0)
							{
								ViewSession viewSession = null;
								if (redirToView != null)
								{
									// Project names are compared case-insensitively through
									// ToLower, while the view ID must match exactly. When
									// redirToView is null nothing can match, so the else branch
									// creates a new session.
									viewSession = viewSessions.Find((ViewSession x) => x.ProjectName.ToLower() == redirToView.Project.Name.ToLower() && x.ViewID == redirToView.ID);
								}
								ViewSessionDispatcher viewSessionDispatcher = new ViewSessionDispatcher(session, System.Web.HttpContext.Current.Request);
								if (viewSession != null)
								{
									MqEventLog.LogInformation("Redirecting to existing session view:" + viewSession.VDName, MqEventLog.EventLogLevel.Detail_02, "GetRedirectURL");
									result = viewSessionDispatcher.URL(redirToView, viewSession, queryString);
									MqEventLog.LogInformation("redirURL=" + result, MqEventLog.EventLogLevel.Detail_02, "GetRedirectURL");
								}
								else
								{
									// The first session found for the token serves as the template
									// for the new one.
									ViewSession newViewSession = viewSessionMgr.Create(viewSessions[0], redirToView, Request);
									if (newViewSession != null)
									{
										MqEventLog.LogInformation("Redirecting to a new session view:" + newViewSession.VDName, MqEventLog.EventLogLevel.Detail_02, "GetRedirectURL");
										result = viewSessionDispatcher.URL(newViewSession, queryString);
									}
									else
									{
										MqEventLog.LogWarning("Failed to create a new view for getting the URL");
									}
									MqEventLog.LogInformation("redirURL=" + result, MqEventLog.EventLogLevel.Detail_02, "GetRedirectURL");
								}
							}
							else
							{
								MqEventLog.LogWarning("No Sessions for token " + webViewURL.Token, MqEventLog.EventLogLevel.Detail_02);
							}
						}
						else
						{
							MqEventLog.LogWarning("No token was found", MqEventLog.EventLogLevel.Detail_02);
						}
						session.CloseSession();
					}
					else
					{
						MqEventLog.LogWarning("Unable to open a VN session");
					}
				}
				else
				{
					MqEventLog.LogWarning("No view received:" + Request.RawUrl, MqEventLog.EventLogLevel.Detail_02);
				}
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}
			// Example: with no result and query string "a=1", the redirect becomes
			// "/connect/logon.asp?UD=1&a=1".
			if (result == "")
			{
				result = baseRedirURL;
				if (queryString != "")
				{
					result = result + "&" + queryString;
				}
			}
			MqEventLog.LogInformation("URLDispatcher.GetRedirectURL redirecting to:" + result, MqEventLog.EventLogLevel.Detail_02, "GetRedirectURL");
			return result;
		}

		[HttpGet]
		public string GetNextVD(string username)
		{
			// This default is returned when the session cannot be opened or any step throws.
			string result = "connect";
			try
			{
				MqEventLog.LogInformation("URLDispatcher.GetVD, User:" + username, MqEventLog.EventLogLevel.Detail_02, "GetNextVD");
				var session = new MqCensusSessionCore();
				VNLogonInfoFile logonInfoFile = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
				if (session.OpenTrustedSession(logonInfoFile.User, logonInfoFile.CenSessionFile, "<trusted-session-key>"))
				{
					VirtualDir virtualDir = new VirtualDir(session);
					if (virtualDir != null)
					{
						ViewSession viewSession = new ViewSession();
						viewSession.Logon.LogonName = username;
						// The token comes from the current request, not from the username
						// argument.
						viewSession.Logon.Token = SecurityToken.Get(Request);
						result = virtualDir.GetNextAvailable(viewSession, null);
					}
					session.CloseSession();
				}
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}
			return result;
		}
	}
}
