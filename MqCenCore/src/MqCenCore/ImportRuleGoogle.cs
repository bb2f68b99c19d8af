using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    public partial class ImportRule
    {
        public const string TBL_MAPPED_GROUPS = "tblImportMappedGroups";

        /// <summary>
        /// The rule's fields of a Google (GSuite) integration.
        /// </summary>
        public static class GoogleFields
        {
            public static readonly DeclaredDtsField Source_Filter_1 = new DeclaredDtsField(28330, "Source_Filter_1");
            public static readonly DeclaredDtsField Source_Filter_2 = new DeclaredDtsField(28331, "Source_Filter_2");
            public static readonly DeclaredDtsField LostOU = new DeclaredDtsField(28332, "LostOU");
            public static readonly DeclaredDtsField SyncUsers = new DeclaredDtsField(28333, "SyncUsers");
        }

        private MappedEntityCollection _mappedGroups;

        /// <summary>
        /// The top-level OUs whose devices are imported ("/a;/b").
        /// </summary>
        public string Source_Filter_1 { get { return Text(GoogleFields.Source_Filter_1); } }

        /// <summary>
        /// A device search query added to every device list request.
        /// </summary>
        public string Source_Filter_2 { get { return Text(GoogleFields.Source_Filter_2); } }

        /// <summary>
        /// The OU lost devices are moved to; empty: they are disabled.
        /// </summary>
        public string LostOU { get { return Text(GoogleFields.LostOU); } }

        public bool SyncUsers { get { return Number(GoogleFields.SyncUsers) != 0; } }

        /// <summary>
        /// The outside groups (and OUs, paths starting with "/") mapped to local user groups.
        /// </summary>
        public MappedEntityCollection MappedGroups
        {
            get { return _mappedGroups ?? (_mappedGroups = MappedEntityCollection.Load(Session, ID)); }
        }

        /// <summary>
        /// When the import should start from: for new items only, the latest import time of the
        /// rule's records; otherwise the rule's last run. MinValue (import all) when there is none.
        /// </summary>
        public DateTime GetTimestampToImportFrom(VNProject project, ImportProcessParameters parameters)
        {
            return parameters.QueryNewEntitiesOnly ? LastTSRecordImported_Assets(project) : GetLastCompletedImportTS(project, false);
        }

        /// <summary>
        /// How many of the project's records from this rule were imported since the time.
        /// </summary>
        public int CountImportedSince_Assets(VNProject project, DateTime since)
        {
            ConditionExpressionCollection cec = new ConditionExpressionCollection();
            cec.AndEquals(project.Fields.GetField(Asset.DtsFields.IntegrationSource), ID);
            cec.AndGTE(project.Fields.GetField(Asset.DtsFields.Last_Imported_Date), since);
            return project.Records.GetCount(cec);
        }
    }

    /// <summary>
    /// An outside group (or OU) and the local group it maps to.
    /// </summary>
    public class MappedEntity
    {
        public string ExternalName { get; set; } = "";
        public string InternalName { get; set; } = "";

        public bool IsOU
        {
            get { return ExternalName.StartsWith("/"); }
        }
    }

    /// <summary>
    /// The group mappings of an import rule (rows of tblImportMappedGroups).
    /// </summary>
    public class MappedEntityCollection
    {
        public List<MappedEntity> List { get; } = new List<MappedEntity>();

        internal static MappedEntityCollection Load(MqCensusSessionCore session, int ruleID)
        {
            MappedEntityCollection groups = new MappedEntityCollection();
            foreach (DataRow row in MappedField.RuleRows(session, ImportRule.TBL_MAPPED_GROUPS, ruleID))
                groups.List.Add(new MappedEntity { ExternalName = MqCenUtils.IfNull(row["tExternalName"]), InternalName = MqCenUtils.IfNull(row["tInternalName"]) });
            return groups;
        }

        public IEnumerable<string> GetExternalOUs()
        {
            return List.Where(m => m.IsOU).Select(m => m.ExternalName).Distinct().ToList();
        }

        public IEnumerable<string> GetExternalGroups()
        {
            return List.Where(m => !m.IsOU).Select(m => m.ExternalName).Distinct().ToList();
        }

        public bool AllExternalGroupsAreOUs()
        {
            return List.All(m => m.IsOU);
        }

        /// <summary>
        /// The local groups of the outside groups given, joined with ';'.
        /// </summary>
        public string GetGroupsListFromExtGroups(List<string> externalGroups)
        {
            return Join(List.Where(m => !m.IsOU && externalGroups != null && externalGroups.Contains(m.ExternalName, StringComparer.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// The local groups of the OU and of the OUs above it, joined with ';'.
        /// </summary>
        public string GetGroupsListFromOU(string ou)
        {
            string path = (ou ?? "").TrimEnd('/') + "/";
            return Join(List.Where(m => m.IsOU && path.StartsWith(m.ExternalName.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase)));
        }

        private static string Join(IEnumerable<MappedEntity> mappings)
        {
            return String.Join(";", mappings.Select(m => m.InternalName).Distinct());
        }
    }

    /// <summary>
    /// The configuration items of a session.
    /// </summary>
    public class ConfigurationItemCollection
    {
        private readonly MqCensusSessionCore _session;

        public ConfigurationItemCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// The IDs of the import rules whose source is Google (GSuite).
        /// </summary>
        public int[] GetGoogleIntegrationIDs()
        {
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.AddEqualCondition(ConfigurationItem.DtsFields.SourceType, (int)ImportRule.SourceSystemType.GSuite);
            return _session.Projects.Get(VNProject.ProjTemplate.ConfigurationItem).Records.GetIDs(st);
        }
    }

    public partial class MqCensusSessionCore
    {
        public ConfigurationItemCollection ConfigurationItems
        {
            get { return new ConfigurationItemCollection(this); }
        }
    }

    public partial class OrganizationAccount
    {
        /// <summary>
        /// The organization's country: its Country field, or the country of its location.
        /// </summary>
        public string ResolveCountry()
        {
            string country = DtsRec.GetFieldValueS(UserAccount.DtsFields.Country);
            int locationID = DtsRec.GetFieldValueL(UserAccount.DtsFields.Location);
            if (country == "" && locationID > 0)
                country = DtsRec.Project.Session.Locations.Get(locationID)?.Country ?? "";
            return country;
        }
    }

    public partial class OrganizationCollection
    {
        public OrganizationAccount FindWithExternalID(string externalID)
        {
            return First(UserAccount.DtsFields.ExternalID, externalID);
        }

        /// <summary>
        /// The organization whose e-mail is at the domain of the address, or null.
        /// </summary>
        public OrganizationAccount FindFromMemberEmail(string email)
        {
            string domain = (email ?? "").Substring((email ?? "").IndexOf('@') + 1);
            if (domain == "")
                return null;
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.AddLikeCondition(UserAccount.DtsFields.Email_1, "%@" + domain, false);
            st.AddEqualCondition(UserAccount.DtsFields.Category, (int)UserAccount.CategoryEnum.Organization);
            int id = _session.Projects.GetUsersProject().Records.GetFirstID(st);
            return id == ChoiceTable.ID_NotFound ? null : new OrganizationAccount(_session, id);
        }
    }

    public partial class VNLocationCollection
    {
        /// <summary>
        /// The English name of the country of the ISO code ("US": "United States"); "" when unknown.
        /// </summary>
        public static string GetCountryName(string countryCode)
        {
            try
            {
                return String.IsNullOrEmpty(countryCode) ? "" : new RegionInfo(countryCode).EnglishName;
            }
            catch (ArgumentException)
            {
                return "";
            }
        }
    }

    /// <summary>
    /// Text fields compared as the database compares them: case and trailing spaces ignored, null
    /// as empty.
    /// </summary>
    public static class DtsField_Text
    {
        public static bool Equal(string a, string b)
        {
            return String.Equals((a ?? "").TrimEnd(), (b ?? "").TrimEnd(), StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Notices to the people who run the program: a mail queued to the program's own address
    /// (setting EmailFromAddress), which the mail service sends.
    /// </summary>
    public class SystemNotificationSender
    {
        private readonly MqCensusSessionCore _session;

        public SystemNotificationSender(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// Queues the mail; "&lt;Local Computer Info&gt;" in the body becomes this computer's name.
        /// </summary>
        public void Send(string subject, string body, bool htmlBody)
        {
            try
            {
                string address = _session.Settings.GetSettingValue(ConfigurationItemManager.Setting.EmailFromAddress);
                VNDataStore store = _session.Projects.Get(VNProject.ProjTemplate.HelpDesk).DataStore(VNDataStore.DataStoreType.Mail);
                SQLStatementBuilder max = new SQLStatementBuilder();
                max.Select("MAX([nID])", OutgoingMailQueue.TABLE);
                SQLStatementBuilder st = new SQLStatementBuilder();
                st.Start_Insert(OutgoingMailQueue.TABLE);
                st.AddInsertField("nID", MqCenUtils.IfNullL(store.ExecuteScalar(max)) + 1);
                st.AddInsertField("tRecipients", address);
                st.AddInsertField("tFrom", address);
                st.AddInsertField("tSubject", subject);
                st.AddInsertField("tBodyText", body.Replace("<Local Computer Info>", Environment.MachineName));
                st.AddInsertField("fHTMLBody", htmlBody);
                st.AddInsertField("nRetries", 0);
                st.FinishInsert();
                store.ExecuteNonQuery(st);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
