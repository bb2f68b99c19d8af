namespace MqCenX20
{
    /// <summary>
    /// The host application that hands itself to the code it calls (the COM host).
    /// </summary>
    public interface IMqCenApp
    {
        string ServerLocation { get; }
    }
}
