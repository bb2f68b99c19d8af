/*
 * Provides dashboard widget preferences from the Widgets project and the user's saved settings.
 * The available widgets are the rows returned by the security manager's SQL for the Widget
 * feature, narrowed to those whose nViewID is 0 or one of the views the user can see. The
 * installed widgets are the available ones whose IDs appear in the user's saved layout string,
 * with the column and position taken from that layout. The layout string is stored per user under
 * one fixed setting ID and is read and written as a whole.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MqCenCore;
using MqUtilsNET;
using Microsoft.Win32;
using System.ComponentModel.Design;
using RecordImporter;
using System.Xml.Linq;

namespace MqDashBoard
{
	public class DashBoardPreferencesCensus : IDashBoardPreferences
	{
        private MqCensusSessionCore _session;
        /// <summary>
        /// Setting ID under which each user's layout string is saved and loaded.
        /// </summary>
        private const int _DashBoardSettingsID = 115;

        public DashBoardPreferencesCensus(MqCensusSessionCore session)
        {
            _session = session;
        }

        public XElement GetAvailableWidgets()
        {
            DataSet dataSet = GetAvailableWidgetsDataSet();
            XElement AvailableWidgets = new XElement("UserWidgets");

			foreach (DataRow row in dataSet.Tables[0].Rows)
			{
                XElement Widget = new XElement("UserWidget",
                new XElement("ID", row["nID"]),
                new XElement("Title", row["tTitle"]),
                new XElement("Height", row["nHeight"]),
                new XElement("Path", row["tPath"]),
                new XElement("LibraryImage", row["tLibraryImage"]),
				new XElement("Description", row["tDescription"]),
				new XElement("Optional", row["bOptional"])
                );

                AvailableWidgets.Add(Widget);
            }


            return AvailableWidgets;
        }

        private DataSet GetAvailableWidgetsDataSet()
        {
            VNProject proj = _session.OpenProject(VNProject.ProjTemplate.Widgets);
            MqSecurityManager security = new MqSecurityManager(proj);

            string strSQL = security.GetAvailableObjectsSQL(MqSecurityManager.SecurityFeature.Widget);
            DataSet ds = proj.ExecuteQuery(strSQL);

			WebViewsManager viewsManager = new WebViewsManager(_session);
            List<int> availableViews = viewsManager.GetAvailableViewIDs();
            // Adding 0 keeps widgets with view ID 0 and makes the IN list non-empty when the user
            // has no views.
            availableViews.Add(0);
            string szViewIDsCsv = string.Join(", ", availableViews.ToArray());

            string szFilter = string.Format("nViewID IN ({0})", szViewIDsCsv);
            
            // The view filter runs in memory on the rows the SQL already returned, and ToTable
            // copies the rows that pass it into a new DataSet.
            DataView dataView = new DataView(ds.Tables[0]);
            dataView.RowFilter = szFilter;
            MqEventLog.LogInformation("Widget RowFilter view string - " + szFilter);
            return new DataSet()
            {
                Tables = { dataView.ToTable() }
            };
        }

        public XElement GetInstalledWidgets()
        {
            DataSet availableDataSet = GetAvailableWidgetsDataSet();

            XElement InstalledWidgets = new XElement("UserWidgets");

            // An empty or unreadable settings string gives a layout with no widgets, and the
            // result is then an empty UserWidgets element.
            DashBoardLayout layout = new DashBoardLayout(GetSettingsString());

            foreach (DataRow row in availableDataSet.Tables[0].Rows)
            {
                // The first column of the row is parsed as the widget ID.
                int iWidgetID = int.Parse(row[0].ToString());
                InstalledWidget installed = layout.InstalledWidgets.FirstOrDefault(n => n.WidgetID == iWidgetID);

                // Only widgets that are both available and in the layout are output; layout
                // entries for widgets that are no longer available are dropped.
                if (installed != null)
                {
                    XElement Widget = new XElement("UserWidget",
                    new XElement("ID", row["nID"]),
                    new XElement("Title", row["tTitle"]),
                    new XElement("Height", row["nHeight"]),
                    new XElement("Path", row["tPath"]),
                    new XElement("LibraryImage", row["tLibraryImage"]),
                    new XElement("Column", installed.Column),
                    new XElement("Position", installed.Position),
                    new XElement("TemplateWidget", row["bTemplateWidget"]),
					new XElement("SubTitle", row["tSubTitle"]),
					new XElement("QueryID", row["nQueryID"]),
					new XElement("SecondaryQueryID", MqCenUtils.IfNullL(row["nSecondaryQueryID"])),
					new XElement("FieldID", row["nFieldID"]),
					new XElement("ViewID", row["nViewID"])
					);

                    InstalledWidgets.Add(Widget);
                }
            }

            return InstalledWidgets;
        }

        public void SetSettingsString(string dashSettingsString)
        {
            try
            {
                // A failed save is logged with the current stack and not rethrown, so the caller
                // cannot tell that it failed.
                new MqUserOptions(_session).SaveSettingValue(_DashBoardSettingsID, _session.GetUserID(), dashSettingsString);
            }
            catch (Exception ex)
            {
                var st = new System.Diagnostics.StackTrace();
                MqEventLog.LogError(ex + "\nStack:" + st);
            }
        }

        public string GetSettingsString()
        {
            string retVal = "";
            try
            {
                // On failure the empty default is returned, which the layout code reads as no
                // installed widgets.
                retVal = new MqUserOptions(_session).GetSettingValue(_DashBoardSettingsID, _session.GetUserID()).Trim();
            }
            catch (Exception ex)
            {
                var st = new System.Diagnostics.StackTrace();
                MqEventLog.LogError(ex + "\nStack:" + st);
            }
            return retVal;
        }
	}
}
