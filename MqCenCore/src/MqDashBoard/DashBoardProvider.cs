namespace MqDashBoard
{
    /// <summary>
    /// Where dashboard preferences and widget data come from; settings and web-service callers
    /// name these values as text.
    /// </summary>
    public enum DashBoardProvider
    {
        Census,
        SQL,
        XML
    }
}
