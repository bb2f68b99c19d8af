namespace MqCenCore
{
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
