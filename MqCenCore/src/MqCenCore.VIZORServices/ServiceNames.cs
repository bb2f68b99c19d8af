namespace MqCenCore.VIZORServices
{
    /// <summary>
    /// The names of the program's services, as the service manager knows them.
    /// </summary>
    public static class MqIssueEngine
    {
        public const string ServiceName = "MqIssueEngine";
    }

    public static class MqEvaluatorService
    {
        public const string ServiceName = "MqEvaluatorService";
    }

    /// <summary>
    /// The mail service (007_MqMailCheck). Not static, so that BRAVOVIOServices can name it too.
    /// </summary>
    public class MqMailCheckService
    {
        public const string ServiceName = "MqMailCheck";
        public const string DisplayName = "MqCenCore Mail Check";

        protected MqMailCheckService()
        {
        }
    }
}
