using System.Collections.Generic;

namespace ServiceCensusCore.RequestResponseEntities
{
    /// <summary>
    /// The outcome of an action: whether it worked, where to go next and a message.
    /// </summary>
    public class StandardResponse
    {
        public bool Result { get; set; }
        public string Redirect { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// The response as JSON, as a controller action that returns it is written out.
        /// </summary>
        public override string ToString()
        {
            return MqUtilsNET.VNString.JSON_Serialize(this);
        }
    }
}

namespace ServiceCensusCore.RequestResponseEntities.ResponseEntities
{
    public class SQEField
    {
        public string field { get; set; }
        public string value { get; set; }
    }

    public class RecData
    {
        public int numRecsFound { get; set; }
        public int id { get; set; }
        public string xml { get; set; }
    }

    public class AddAssetsResponse
    {
        public List<AddAssetResult> Errors { get; set; }

        public class AddAssetResult
        {
            public string ErrorMsg { get; set; }
            public string FailedVals { get; set; }
        }
    }
}
