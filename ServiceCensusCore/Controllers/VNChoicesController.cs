/*
 * Serves choice-list data for project fields over HTTP. GetSQL, GetValues and GetValues_Simple get
 * the web session for the request and read the project ID from "Proj". They find the choice table
 * from the field named by "FID" or, failing that, from the table name and data store type in "TBL"
 * and "DS". GetSQL returns only the generated SQL text, GetValues_Simple runs that SQL and returns
 * the result as JSON, and GetValues hands the work to ChoiceListUtils. GetChoiceID and
 * GetChoiceName map between a choice's name and its ID for one field. Actions return an empty
 * string on failure and call WebSessionProxy.Close when they catch an exception.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.Web.Mvc;
using CyneZo;
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json;
using ServiceCensusCore.RequestEntities;

namespace ServiceCensusCore.Controllers
{
	public class VNChoicesController : Controller
	{
		private const string SESSION_VAR_VEC_SESSION = "VecSessionCore";

		private const string QS_FLD_ID = "FID";

		private const string QS_USER_CONTEXT = "UN";

		/// <summary>
		/// Shared list of context queries passed to every SQL build in this controller; nothing in
		/// this class adds to it.
		/// </summary>
		private static List<ContextQuery> _defaultContextQueries = new List<ContextQuery>();

		[AllowAnonymous]
		public string GetSQL()
		{
			var result = "";
			try
			{
				var session = WebSessionProxy.Get(Request);
				if (session != null)
				{
					int projectID = 0;
					// ResolveProjectFromURL returns false only when reading "Proj" throws;
					// otherwise projectID is whatever IfNullL yields.
					if (ResolveProjectFromURL(Request, out projectID))
					{
						VNProject proj = session.OpenProject(projectID, false);
						ChoiceTable choiceTable = LoadChoiceTable(proj, Request);
						if (choiceTable != null)
						{
							int queryCount = 0;
							// Builds the statement from the choice table, the request's
							// query-string values and the shared context queries.
							SQLStatement sqlStatement = ChoiceListUtils.GetSQLForChoiceTable(session, proj, choiceTable, Request.QueryString, _defaultContextQueries, out queryCount);
							if (sqlStatement != null)
							{
								result = sqlStatement.GetSQL();
							}
						}
						proj.Close();
					}
					// Called only when a session was obtained; the catch below closes the session
					// instead.
					WebSessionProxy.OnEndRequest(Request);
				}
				else
				{
					MqEventLog.LogWarning("VNChoicesController.GetSQL - Failed to open session");
				}
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
				WebSessionProxy.Close(Request);
			}
			return result;
		}

		/// <summary>
		/// Looks up by field first. If FID yields no table, the query-string TBL/DS path is tried
		/// next.
		/// </summary>
		private static ChoiceTable LoadChoiceTable(VNProject proj, HttpRequestBase request)
		{
			ChoiceTable result = null;
			try
			{
				int fldID = 0;
				fldID = MqCenUtils.IfNullL(request.QueryString.Get(QS_FLD_ID));
				result = LoadChoiceTable(proj, fldID);
				if (result == null)
				{
					result = LoadChoiceTableFromQS(proj, request);
				}
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}
			return result;
		}

		private static ChoiceTable LoadChoiceTable(VNProject proj, int fldID)
		{
			ChoiceTable result = null;
			try
			{
				CyneZo.Field field = null;
				// A field ID of zero or less never loads a table. So does a field whose
				// ChoiceTable_DSType is 0. Both return null, which sends the caller to the
				// query-string path.
				if (fldID > 0)
				{
					field = proj.Fields.GetField(fldID);
					if (field != null && field.ChoiceTable_DSType != 0)
					{
						result = field.ChoiceValues;
					}
				}
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}
			return result;
		}

		public string GetValues()
		{
			var result = "";
			try
			{
				var session = WebSessionProxy.Get(Request);
				if (session != null)
				{
					int projectID = 0;
					if (ResolveProjectFromURL(Request, out projectID))
					{
						// Unlike GetSQL, this passes the project and field IDs rather than an
						// opened project and a loaded table.
						ChoiceListUtils choiceListUtils =
							new ChoiceListUtils(session, projectID, MqCenUtils.IfNullL(Request.QueryString.Get(QS_FLD_ID)));
						result = choiceListUtils.GetJsonForChoiceTable(Request.QueryString);
					}
					WebSessionProxy.OnEndRequest(Request);
				}
				else
				{
					MqEventLog.LogWarning("VNChoicesController.GetValues - Failed to open session");
				}
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
				WebSessionProxy.Close(Request);
			}
			return result;
		}

		public string GetValues_Simple()
		{
			var result = "";
			try
			{
				var session = WebSessionProxy.Get(Request);
				if (session != null)
				{
					int projectID = 0;
					if (ResolveProjectFromURL(Request, out projectID))
					{
						VNProject proj = session.OpenProject(projectID, false);
						ChoiceTable choiceTable = LoadChoiceTable(proj, Request);
						if (choiceTable != null)
						{
							int queryCount = 0;
							SQLStatement sqlStatement = ChoiceListUtils.GetSQLForChoiceTable(session, proj, choiceTable, Request.QueryString, _defaultContextQueries, out queryCount);
							if (sqlStatement != null)
							{
								string sql = sqlStatement.GetSQL();
								// The SQL runs on the choice table's own data store. JsonConvert
								// writes the DataSet as an object keyed by table name.
								DataSet valuesDataSet = choiceTable.ChoicesDataStore.ExecuteQuery(sql);
								result = JsonConvert.SerializeObject(valuesDataSet);
							}
						}
						proj.Close();
					}
					WebSessionProxy.OnEndRequest(Request);
				}
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
				WebSessionProxy.Close(Request);
			}
			return result;
		}

		private static bool ResolveProjectFromURL(HttpRequestBase request, out int projectID)
		{
			bool result = false;
			projectID = 0;
			try
			{
				// The project always comes from the "Proj" query parameter.
				projectID = MqCenUtils.IfNullL(request.QueryString.Get("Proj"));
				result = true;
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}
			return result;
		}

		private static ChoiceTable LoadChoiceTableFromQS(VNProject proj, HttpRequestBase request)
		{
			ChoiceTable result = null;
			try
			{
				string sTable = "";
				sTable = MqCenUtils.IfNull(request.QueryString.Get("TBL"));
				// DS is read as a number and cast directly to DataStoreType.
				VNDataStore.DataStoreType dsType = (VNDataStore.DataStoreType)MqCenUtils.IfNullL(request.QueryString.Get("DS"));
				// Only a choice table defined in tblDtsFieldValueTables (as a field's choice table is) is read.
				SQLStatementBuilder st = new SQLStatementBuilder();
				st.SelectAll(ChoiceTable.TBL_DTS_FIELD_VALUE_TABLES);
				st.AddEqualCondition(ChoiceTable.FLD_SRC_TBL_NAME, sTable);
				st.AddEqualCondition(ChoiceTable.FLD_DS_TYPE, (int)dsType);
				// Requires a non-empty name and a row matching both name and type in the cenDef
				// store or, failing that, the cenUsers store.
				if (sTable != "" && (proj.VNDataStores.Get(VNDataStore.DataStoreType.cenDef).GetRow(st) != null || proj.VNDataStores.Get(VNDataStore.DataStoreType.cenUsers).GetRow(st) != null))
				{
					result = new ChoiceTable(sTable, dsType, proj.VNDataStores);
				}
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}
			return result;
		}

		[HttpGet]
		public string GetChoiceID(ChoiceInfoRequest choiceReq)
		{
			var result = "";
			try
			{
				// The request's query values are bound into choiceReq, which supplies the project
				// ID and field ID.
				var cTable = GetFieldChoiceTable(choiceReq,Request);
				if (cTable != null)
				{
					// The ID returned by GetID is sent back as its string form.
					result = cTable.GetID(choiceReq.ChoiceName).ToString();
				}
				else
				{
					MqEventLog.LogWarning("Invalid choice table, Request: "+VNString.JSON_Serialize(choiceReq));
				}
				WebSessionProxy.OnEndRequest(Request);
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
				WebSessionProxy.Close(Request);
			}
			return result;
		}

		private static ChoiceTable GetFieldChoiceTable(ChoiceInfoRequest choiceReq, HttpRequestBase request)
		{
			ChoiceTable result = null;
			try
			{
				var session = WebSessionProxy.Get(request);
				if (session != null)
				{
					// Takes the project from session.Projects without calling OpenProject, unlike
					// the query-string actions above.
					VNProject proj = session.Projects.Get(choiceReq.ProjID);
					if (proj != null)
					{
						result = LoadChoiceTable(proj, choiceReq.FieldID);
					}
				}
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}
			return result;
		}

		[HttpGet]
		public string GetChoiceName(ChoiceInfoRequest choiceReq)
		{
			var result = "";
			try
			{
				ChoiceTable cTable = GetFieldChoiceTable(choiceReq, Request);
				if (cTable != null)
				{
					// The reverse of GetChoiceID: it looks up the name for ChoiceID in the same
					// field's table.
					result = cTable.GetName(choiceReq.ChoiceID);
				}
				else
				{
					MqEventLog.LogWarning("Invalid choice table, Request: "+VNString.JSON_Serialize(choiceReq));
				}
				WebSessionProxy.OnEndRequest(Request);
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
				WebSessionProxy.Close(Request);
			}
			return result;
		}
	}
}
