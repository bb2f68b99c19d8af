namespace MqCenCore
{
    /// <summary>
    /// The service names under the product's other name: the same classes as in
    /// MqCenCore.VIZORServices.
    /// </summary>
    public static class BRAVOVIOServices
    {
        public class MqMailCheckService : VIZORServices.MqMailCheckService
        {
        }
    }
}
