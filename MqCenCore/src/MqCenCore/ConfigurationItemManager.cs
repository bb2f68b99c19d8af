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
            ADPassword,
            ADServer,
            ADUsername,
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
            PublicURL,
            SendmailUsesSmtpDotNet,
            SMTPEnableSsl,
            SMTPEnableTLS,
            SMTPHost,
            SMTPLoginDomain,
            SMTPOAuth2ConfigurationItem,
            SMTPPassword,
            SMTPPort,
            SMTPUsername,
            SU_VNLOCALE,
            UseGoogleForAuthentication
        }

        /// <summary>
        /// Settings of one project, rows of tblProjectProperties in the definitions database.
        /// </summary>
        public enum Property
        {
            MailIntegrationConnect,
            MailIntegrationRead
        }

        /// <summary>
        /// Kinds of configuration item, kept in the record's Type field.
        /// </summary>
        public enum ConfigurationItemType
        {
            HTTPProxy = 12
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
        /// The configuration item, or null when there is none with this ID of this type.
        /// </summary>
        public DtsRecord GetRecord(ConfigurationItemType type, int id)
        {
            DtsRecord record = GetRecord(id);
            return record != null && record.GetFieldValueL(ConfigurationItem.DtsFields.Type) == (int)type ? record : null;
        }

        /// <summary>
        /// The project's value of the property, or null when it has none.
        /// </summary>
        public object GetPropertyValue(Property property, VNProject project)
        {
            CyneZo.SQLStatementBuilder st = new CyneZo.SQLStatementBuilder();
            st.Select("tValue", "tblProjectProperties");
            st.AddEqualCondition("nProjectID", project.ID);
            st.AddEqualCondition("tName", property.ToString());
            CyneZo.VNDataRow row = _session.DataStore(CyneZo.VNDataStore.DataStoreType.cenDef).GetRow(st);
            return row == null ? null : row.DataRow[0];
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
