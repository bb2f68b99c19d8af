using System;

using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// The program's settings. A setting is the column of its name in the global record of the
    /// configuration-item project (ConfigurationItem.RecordIDs.Global).
    /// </summary>
    public class ConfigurationItemManager
    {
        public enum Setting
        {
            ApplicationMode,
            AzureADAuthenticationEnabled,
            CensusUserImportMatch,
            DebugMode,
            DevicesSecondaryUniqueFieldID,
            Domain,
            EmailFromAddress,
            ExecuteMode,
            MailServicePollInterval,
            ProcessEmailAttachment,
            SendmailUsesSmtpDotNet,
            SU_VNLOCALE,
            UseGoogleForAuthentication
        }

        private readonly MqCensusSessionCore _session;

        public ConfigurationItemManager(MqCensusSessionCore session)
        {
            _session = session;
        }

        public DtsRecord GetRecord(int id)
        {
            return _session.Projects.Get(VNProject.ProjTemplate.ConfigurationItem).Records.GetRecord(id);
        }

        public DtsRecord GetRecord(ConfigurationItem.RecordIDs id)
        {
            return GetRecord((int)id);
        }

        /// <summary>
        /// The setting's value as text; "" when it is not set.
        /// </summary>
        public string GetSettingValue(Setting setting)
        {
            DtsRecord global = GetRecord(ConfigurationItem.RecordIDs.Global);
            CyneZo.Field field = global?.Project.Fields.GetField(setting.ToString(), true);
            return field == null ? "" : MqCenUtils.IfNull(global.GetFieldValue(field.ID));
        }

        public int GetSettingValueL(Setting setting)
        {
            return MqCenUtils.IfNullL(GetSettingValue(setting));
        }

        /// <summary>
        /// Yes for "yes", "true" or a number other than 0.
        /// </summary>
        public YesNo.Values GetSettingValueYN(Setting setting)
        {
            string value = GetSettingValue(setting);
            return MqCenUtils.IfNullBoolean(value) ? YesNo.Values.yes : YesNo.Values.no;
        }
    }
}
