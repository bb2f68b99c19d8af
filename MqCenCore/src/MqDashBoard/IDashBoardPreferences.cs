using System.Xml.Linq;

namespace MqDashBoard
{
    /// <summary>
    /// A user's dashboard: the widgets they may use and their layout string
    /// ("column1=..&amp;column2=..&amp;column3=..").
    /// </summary>
    public interface IDashBoardPreferences
    {
        /// <summary>&lt;UserWidgets&gt; with a &lt;UserWidget&gt; (ID, Title, Height, Path,
        /// LibraryImage, Description, Optional) per widget the user may use.</summary>
        XElement GetAvailableWidgets();

        /// <summary>The available widgets that are in the layout, with their Column and Position
        /// and their template values.</summary>
        XElement GetInstalledWidgets();

        string GetSettingsString();

        void SetSettingsString(string dashSettingsString);
    }
}
