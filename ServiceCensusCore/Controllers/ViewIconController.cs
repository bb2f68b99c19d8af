/*
 * Serves view icons as images, backed by two static lists shared by all requests: default icons
 * per view and uploaded icons per project and record. Preload and Update fill or refresh these
 * lists through ViewIconCache. GetImage and GetIconRecs preload them on first use when the
 * uploaded list is empty. Each lookup runs under a lock on the list it reads, and anything not
 * cached is resolved through DisplayPic against the project from the request's web session.
 * GetIconAction turns the chosen picture into the file's bytes, a redirect to its path, or a
 * redirect to the default icon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using System.Web.Services;
using MqCenCore;
using MqUtilsNET;
using ServiceCensusCore.RequestResponseEntities;

namespace ServiceCensusCore.Controllers
{
	public class ViewIconController : Controller
	{
		/// <summary>
		/// Default icons keyed by ViewID; the list object is also the lock for reading it and for
		/// DisplayPic work.
		/// </summary>
		private static List<ViewDisplayPic> _defaultViewIcons = new List<ViewDisplayPic>();

		/// <summary>
		/// Uploaded icons keyed by ProjectID and RecordID; the list object is also the lock for
		/// reading it.
		/// </summary>
		private static List<ViewDisplayPic> _uploadedIcons = new List<ViewDisplayPic>();

		/// <summary>
		/// Redirect target when no picture is found or an error occurs.
		/// </summary>
		private string defaultIconPath = "/connect/theme/images/images/sliconrec.png";

		[HttpGet]
		public StandardResponse Preload()
		{
			var standardResponse = new StandardResponse
			{
				Result = false,
				Redirect = "",
				Message = "See event log for more information."
			};
			try
			{
				ViewIconCache viewIconCache = new ViewIconCache(_defaultViewIcons, _uploadedIcons);
				viewIconCache.PreloadAllIcons();
				standardResponse.Result = true;
				standardResponse.Redirect = "";
				standardResponse.Message = "Icons have been preloaded";
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}
			return standardResponse;
		}

		[HttpGet]
		public StandardResponse Update(int project, int id)
		{
			var standardResponse = new StandardResponse
			{
				Result = false,
				Redirect = "",
				Message = "See event log for more information."
			};
			try
			{
				ViewIconCache viewIconCache = new ViewIconCache(_defaultViewIcons, _uploadedIcons);
				viewIconCache.Update(project, id);
				standardResponse.Result = true;
				standardResponse.Redirect = "";
				standardResponse.Message = "";
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}
			return standardResponse;
		}

		[WebMethod(EnableSession = true)]
		[OutputCache(Duration = 7776000, VaryByParam = "project", Location = System.Web.UI.OutputCacheLocation.Client)]
		public ActionResult GetStaticImage(int project)
		{
			ActionResult result=null;
			try
			{
				int viewId = this.GetViewID();
				var typeId = this.GetTypeID();
				ViewDisplayPic viewDisplayPic;
				lock (_defaultViewIcons)
				{
					// The cached default is used only for Type 0. Any other type, or a view not in
					// the list, is loaded from the database.
					if (_defaultViewIcons.Exists((ViewDisplayPic x) => x.ViewID == viewId) && typeId == 0)
					{
						viewDisplayPic = _defaultViewIcons.Find((ViewDisplayPic x) => x.ViewID == viewId);
					}
					else
					{
						MqEventLog.LogInformation("Getting view icon for " + viewId + " from DB", MqEventLog.EventLogLevel.Detail_02, "GetStaticImage");
						var proj = WebSessionProxy.Get(Request).Projects.Get(project);
						proj.Open();
						DisplayPic displayPic = new DisplayPic(proj, 0, viewId, typeId, _defaultViewIcons);
						// The alternate path is tried first, and an empty path falls back to
						// DefaultPath.
						viewDisplayPic = displayPic.AltPath();
						if (viewDisplayPic.Path == "")
						{
							viewDisplayPic = displayPic.DefaultPath();
						}
						WebSessionProxy.OnEndRequest(Request);
					}
				}
				result = GetIconAction(viewDisplayPic);
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
				result = Redirect(defaultIconPath);
			}
			return result;
		}

		[WebMethod(EnableSession = true)]
		[OutputCache(Duration = 7776000, VaryByParam = "id;project", Location = System.Web.UI.OutputCacheLocation.Client)]
		public ActionResult GetImage(int project, int id)
		{
			ActionResult result = null;
			try
			{
				ViewDisplayPic viewDisplayPic;
				// An empty uploaded list triggers a full preload before the lookup.
				if (_uploadedIcons.Count == 0)
				{
					ViewIconCache viewIconCache = new ViewIconCache(_defaultViewIcons, _uploadedIcons);
					viewIconCache.PreloadAllIcons();
				}
				lock (_uploadedIcons)
				{
					// The match needs both project and record ID; a miss goes to GetDisplayPic.
					if (_uploadedIcons.Exists((ViewDisplayPic x) => x.ProjectID == project && x.RecordID == id))
					{
						viewDisplayPic = _uploadedIcons.Find((ViewDisplayPic x) => x.ProjectID == project && x.RecordID == id);
					}
					else
					{
						viewDisplayPic = GetDisplayPic(project, id);
					}
				}
				result = GetIconAction(viewDisplayPic);
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
				result = Redirect(defaultIconPath);
				WebSessionProxy.Close(Request);
			}
			return result;
		}

		[WebMethod(EnableSession = true)]
		public ActionResult GetImageNoCache(int project, int id)
		{
			ActionResult result = null;
			try
			{
				ViewDisplayPic viewDisplayPic = GetDisplayPic(project, id);
				result = GetIconAction(viewDisplayPic);
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
				result = Redirect(defaultIconPath);
				WebSessionProxy.Close(Request);
			}
			return result;
		}

		private ViewDisplayPic GetDisplayPic(int project, int id)
		{
			MqCensusSessionCore session = WebSessionProxy.Get(Request);
			var proj = session.Projects.Get(project);
			proj.Open();
			var viewId = GetViewID();
			var typeId = GetTypeID();
			// The record ID, View and Type from the query string, and the shared default list, all
			// go into the lookup.
			DisplayPic displayPic = new DisplayPic(proj,id,viewId,typeId,_defaultViewIcons);
			ViewDisplayPic viewDisplayPic;
			lock (_defaultViewIcons)
			{
				// Get runs under the lock on _defaultViewIcons, the same lock GetStaticImage
				// holds.
				viewDisplayPic = displayPic.Get();
			}
			WebSessionProxy.OnEndRequest(Request);
			return viewDisplayPic;
		}

		[HttpGet]
		public string GetIconRecs(int project)
		{
			var result = "";
			try
			{
				if (_uploadedIcons.Count == 0)
				{
					ViewIconCache viewIconCache = new ViewIconCache(_defaultViewIcons, _uploadedIcons);
					viewIconCache.PreloadAllIcons();
				}
				lock (_uploadedIcons)
				{
					if (_uploadedIcons.Count > 0)
					{
						var projectIcons = _uploadedIcons.FindAll((ViewDisplayPic x) => x.ProjectID == project);
						if (projectIcons != null)
						{
							List<int> recordIDs = new List<int>();
							foreach (ViewDisplayPic icon in projectIcons)
							{
								// Duplicates are dropped and first-seen order is kept; for
								// example, records 5, 7, 5 give "5;7".
								if (!recordIDs.Exists((int x) => x == icon.RecordID))
								{
									recordIDs.Add(icon.RecordID);
								}
							}
							result = string.Join(";", recordIDs);
						}
					}
				}
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}
			return result;
		}

		private int GetViewID()
		{
			// A missing or non-numeric View is resolved by IfNullL.
			return MqCenUtils.IfNullL(Request.QueryString.Get("View"));
		}

		private int GetTypeID()
		{
			return MqCenUtils.IfNullL(Request.QueryString.Get("Type"));
		}

		private ActionResult GetIconAction(ViewDisplayPic viewDisplayPic)
		{
			ActionResult result = null;
			try
			{
				if (viewDisplayPic != null)
				{
					if (viewDisplayPic.PathType == DisplayPic.PathType.FILESYSTEM)
					{
						byte[] fileContents = System.IO.File.ReadAllBytes(viewDisplayPic.Path);
						result = File(fileContents, "image/*");
					}
					else if (viewDisplayPic.Path != "")
					{
						result = Redirect(viewDisplayPic.Path);
					}
					else
					{
						result = Redirect(defaultIconPath);
					}
				}
				else
				{
					result = Redirect(defaultIconPath);
				}
			}
			catch (Exception ex)
			{
				// If the read throws, the result stays null.
				MqEventLog.LogError(ex);
			}
			return result;
		}
	}
}
