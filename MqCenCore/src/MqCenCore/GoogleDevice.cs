using System;

using Google.Apis.Admin.Directory.directory_v1.Data;

namespace MqCenCore
{
    /// <summary>
    /// A Chrome OS device of a Google integration (import rule) and the asset it is linked to.
    /// </summary>
    public class GoogleDevice
    {
        private readonly ImportRule _importRule;
        private readonly MqCensusSessionCore _session;

        /// <summary>
        /// With no device, an empty one that the asset's values fill.
        /// </summary>
        public GoogleDevice(ChromeOsDevice device, ImportRule importRule, MqCensusSessionCore session)
        {
            Device = device ?? new ChromeOsDevice();
            _importRule = importRule;
            _session = session;
        }

        public ChromeOsDevice Device { get; }

        public string GetGoogleStatus()
        {
            return Device.Status ?? "";
        }

        public string GetSerialNumber()
        {
            return Device.SerialNumber ?? "";
        }

        /// <summary>
        /// Puts the asset's values into the device's annotated fields (asset ID from the asset
        /// tag, user from the primary or top console user, location, notes); with setDeviceID the
        /// device ID is the asset's external ID. With onlyUpdateIfGoogleValueEmpty a value Google
        /// has is kept. True when a field changed, so the device needs updating in Google.
        /// </summary>
        public bool LoadFromAsset_ToUpdateInGoogle(AssetBase asset, bool setDeviceID, bool onlyUpdateIfGoogleValueEmpty)
        {
            if (setDeviceID && !String.IsNullOrEmpty(asset.ExternalID))
                Device.DeviceId = asset.ExternalID;
            string user = !String.IsNullOrEmpty(asset.PrimaryUser) ? asset.PrimaryUser : asset.AdditionalData.GetValueS(Asset.DtsFields.Top_Console_User);
            bool changed = false;
            Device.AnnotatedAssetId = Load(Device.AnnotatedAssetId, asset.AssetTag, onlyUpdateIfGoogleValueEmpty, ref changed);
            Device.AnnotatedUser = Load(Device.AnnotatedUser, user, onlyUpdateIfGoogleValueEmpty, ref changed);
            Device.AnnotatedLocation = Load(Device.AnnotatedLocation, asset.AdditionalData.GetValueS(Asset.DtsFields.Location), onlyUpdateIfGoogleValueEmpty, ref changed);
            Device.Notes = Load(Device.Notes, asset.AdditionalData.GetValueS(Asset.DtsFields.Notes), onlyUpdateIfGoogleValueEmpty, ref changed);
            return changed;
        }

        private static string Load(string googleValue, string assetValue, bool onlyIfGoogleValueEmpty, ref bool changed)
        {
            if (String.IsNullOrEmpty(assetValue) || assetValue == googleValue || (onlyIfGoogleValueEmpty && !String.IsNullOrEmpty(googleValue)))
                return googleValue;
            changed = true;
            return assetValue;
        }

        /// <summary>
        /// Adds to the asset's values what links it to this device: the device ID as external ID,
        /// the rule as integration source and source type, and the device's OU.
        /// </summary>
        public void LinkToVZAsset(FieldValueCollection values)
        {
            values.Add(Asset.DtsFields.ExternalID, Device.DeviceId);
            values.Add(Asset.DtsFields.IntegrationSource, _importRule.ID);
            values.Add(Asset.DtsFields.Source_Type, (int)_importRule.ImportSource);
            values.Add(Asset.DtsFields.Organizational_Unit, Device.OrgUnitPath);
        }
    }
}
