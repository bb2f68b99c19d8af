using System;

namespace MqCenCore
{
    /// <summary>
    /// Requests the web service takes for assets.
    /// </summary>
    public class WebRequestEntity
    {
        /// <summary>
        /// Assets whose Google devices go to an OU (or are handled as lost).
        /// </summary>
        public class RequestSetDevicesOU
        {
            public int[] AssetIDs { get; set; }
            public string OU { get; set; }
        }
    }

    /// <summary>
    /// An asset and its device in the outside system.
    /// </summary>
    public class AssetRequest
    {
        public int ID { get; set; }
        public string ExternalID { get; set; }
    }
}
