/*
 * Keeps dashboard preferences in one XML file beside the application, read afresh on every call.
 * GetInstalledWidgets joins the widgets with the layout parsed from the Settings text, and
 * SetSettingsString rewrites the file with a new Settings value while keeping its widgets.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace MqDashBoard
{
    /// <summary>
    /// Dashboard preferences kept in one XML file, DashBoardPreferences.xml in the application's
    /// folder: &lt;DashBoard&gt;&lt;Settings&gt;layout&lt;/Settings&gt;&lt;UserWidgets&gt;...&lt;/UserWidgets&gt;&lt;/DashBoard&gt;,
    /// its UserWidget elements as GetInstalledWidgets gives them, without Column and Position.
    /// No file: no widgets and an empty layout.
    /// </summary>
    public class DashBoardPreferencesXML : IDashBoardPreferences
    {
        private readonly string _file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DashBoardPreferences.xml");

        private XElement Load()
        {
            return File.Exists(_file) ? XElement.Load(_file) : new XElement("DashBoard");
        }

        public XElement GetAvailableWidgets()
        {
            // Descendants matches UserWidget elements at any depth, not only those directly under
            // UserWidgets.
            return new XElement("UserWidgets", Load().Descendants("UserWidget"));
        }

        public XElement GetInstalledWidgets()
        {
            DashBoardLayout layout = new DashBoardLayout(GetSettingsString());
            XElement installed = new XElement("UserWidgets");
            foreach (XElement widget in GetAvailableWidgets().Elements("UserWidget"))
            {
                // Each widget needs an ID element, since the int cast throws without one. When the
                // layout lists an ID twice, the first entry wins. The result keeps the file's
                // widget order rather than sorting by Position.
                InstalledWidget iw = layout.InstalledWidgets.FirstOrDefault(n => n.WidgetID == (int)widget.Element("ID"));
                if (iw != null)
                {
                    widget.Add(new XElement("Column", iw.Column), new XElement("Position", iw.Position));
                    installed.Add(widget);
                }
            }
            return installed;
        }

        public string GetSettingsString()
        {
            return ((string)Load().Element("Settings") ?? "").Trim();
        }

        public void SetSettingsString(string dashSettingsString)
        {
            XElement doc = Load();
            doc.SetElementValue("Settings", dashSettingsString);
            // When no file existed, this writes a new one that holds only Settings.
            doc.Save(_file);
        }
    }
}
