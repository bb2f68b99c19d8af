namespace MqCenCore
{
    /// <summary>
    /// The names the program's Windows services are installed and started under.
    /// </summary>
    public static class BRAVOVIOServices
    {
        public static class MqMailCheckService
        {
            public const string ServiceName = "MqMailCheck";
            public const string DisplayName = "MqCenCore Mail Check";
        }
    }

    /// <summary>
    /// A service that can be told to stop itself.
    /// </summary>
    public interface IMqServiceControl
    {
        void StopService();
    }

    /// <summary>
    /// The thread of a service that started some work; Running turns false when it stops.
    /// </summary>
    public interface IMqServiceThread
    {
        bool Running { get; }
    }
}
