namespace MqCenCore
{
    public class VNAsset
    {
        /// <summary>
        /// The provisioning values of a resource's Status. DeprovisionFailed marks a resource whose
        /// de-provisioning has not succeeded yet; it becomes Deprovisioned when its actions are done.
        /// </summary>
        public enum AssetProvisionStatus
        {
            Requested = 20,
            Provisioning = 21,
            Provisioned = 22,
            Deprovisioned = 23,
            DeprovisionFailed = 24,
            Expired = 25
        }
    }
}
