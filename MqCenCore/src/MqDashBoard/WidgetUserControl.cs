namespace MqDashBoard
{
    /// <summary>
    /// A template widget: a user control that the dashboard page gives the widget's values, which
    /// its markup writes into the client script that fetches the widget's data.
    /// </summary>
    public class WidgetUserControl : System.Web.UI.UserControl
    {
        public string WidgetID { get; set; }
        public string WidgetTitle { get; set; }
        public string WidgetSubTitle { get; set; }
        public string WidgetQueryID { get; set; }
        public string WidgetSecondaryQueryID { get; set; }
        public string WidgetFieldID { get; set; }
        public string WidgetViewID { get; set; }
    }
}
