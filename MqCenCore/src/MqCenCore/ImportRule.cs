using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    public class Enumerations
    {
        /// <summary>
        /// Where imported records come from; the numbers of ImportRule.SourceSystemType.
        /// </summary>
        public enum ImportSource
        {
            Excel = ImportRule.SourceSystemType.Excel,
            MicrosoftAzure = ImportRule.SourceSystemType.MicrosoftAzure,
            GSuite = ImportRule.SourceSystemType.GSuite,
            JAMF = ImportRule.SourceSystemType.JAMF,
            OneRoster = ImportRule.SourceSystemType.OneRoster,
            PowerSchool = ImportRule.SourceSystemType.PowerSchool
        }

        /// <summary>
        /// What a rule may do with records; the numbers of ImportRule.ImportNewItemsAndSyncEnum.
        /// </summary>
        public enum ImportAddSyncFlags
        {
            ImportNewAndSync = ImportRule.ImportNewItemsAndSyncEnum.Not_Set,
            SyncOnly = ImportRule.ImportNewItemsAndSyncEnum.DoNotImportNew,
            ImportNewOnly = ImportRule.ImportNewItemsAndSyncEnum.DoNotSyncExisting
        }

        public enum CompleteNotifyAction
        {
            Total
        }
    }

    /// <summary>
    /// An import rule: a record of the configuration-item project that says where records come
    /// from (SourceType), which kind it imports (ImportEntity), how source columns map to fields
    /// (tblImportMappedFields), the default values (tblImportDefaultValues), the schedule, and
    /// which keeps the run's counters and log.
    /// </summary>
    public partial class ImportRule
    {
        public enum ImportNewItemsAndSyncEnum
        {
            Not_Set = 0,
            DoNotImportNew = 1,
            DoNotSyncExisting = 2
        }

        public enum ImportEntityType
        {
            Asset = 1,
            Assets = Asset,
            Devices = Asset,
            Users = 2,
            User = Users
        }

        public enum SourceSystemType
        {
            Excel = 1,
            MicrosoftAzure = 2,
            GSuite = 3,
            JAMF = 4,
            OneRoster = 5,
            PowerSchool = 6
        }

        public enum ImportStatus
        {
            Success = 1,
            Failed = 2
        }

        /// <summary>
        /// The rule's own columns of the configuration-item project.
        /// </summary>
        public static class RuleFields
        {
            public static readonly DeclaredDtsField Name = new DeclaredDtsField(28301, "RuleName");
            public static readonly DeclaredDtsField Enabled = new DeclaredDtsField(28302, "Enabled");
            public static readonly DeclaredDtsField ImportEntity = new DeclaredDtsField(28303, "ImportEntity");
            public static readonly DeclaredDtsField ServiceURL = new DeclaredDtsField(28304, "ServiceURL");
            public static readonly DeclaredDtsField ImportNewItemsAndSync = new DeclaredDtsField(28305, "ImportNewItemsAndSync");
            public static readonly DeclaredDtsField ImportAuthType = new DeclaredDtsField(28306, "ImportAuthType");
            public static readonly DeclaredDtsField MaxToProcess = new DeclaredDtsField(28307, "MaxToProcess");
            public static readonly DeclaredDtsField UniqueFields = new DeclaredDtsField(28308, "UniqueFields");
            public static readonly DeclaredDtsField OnlySyncFields = new DeclaredDtsField(28309, "OnlySyncFields");
            public static readonly DeclaredDtsField UpdateGroupsFromSource = new DeclaredDtsField(28310, "UpdateGroupsFromSource");
            public static readonly DeclaredDtsField IntervalInMinutes = new DeclaredDtsField(28311, "IntervalInMinutes");
            public static readonly DeclaredDtsField AutoRun = new DeclaredDtsField(28312, "AutoRun");
            public static readonly DeclaredDtsField Total_Added = new DeclaredDtsField(28313, "Total_Added");
            public static readonly DeclaredDtsField Total_Synchronized = new DeclaredDtsField(28314, "Total_Synchronized");
            public static readonly DeclaredDtsField Total_Errors = new DeclaredDtsField(28315, "Total_Errors");
            public static readonly DeclaredDtsField LastRunStatus = new DeclaredDtsField(28316, "LastRunStatus");
        }

        public const string TBL_MAPPED_FIELDS = "tblImportMappedFields";
        public const string TBL_DEFAULT_VALUES = "tblImportDefaultValues";

        private List<ImportDefaultValueField> _defaultValues;

        /// <summary>
        /// A rule with no record yet.
        /// </summary>
        public ImportRule(MqCensusSessionCore session)
        {
            Session = session;
            Logger = new ImportLogger();
            MappedFields = new List<MappedField>();
            _defaultValues = new List<ImportDefaultValueField>();
            ScheduledTask = new ScheduledTask(this);
        }

        /// <summary>
        /// The rule of the configuration-item record, with its mappings and default values.
        /// </summary>
        public ImportRule(MqCensusSessionCore session, int id) : this(session)
        {
            ID = id;
            DtsRecord = session.Projects.Get(VNProject.ProjTemplate._28_Config_Import_Export).Records.GetRecord(id);
            MappedFields = MappedField.Load(session, id);
            _defaultValues = ImportDefaultValueField.Load(session, id);
            ScheduledTask = new ScheduledTask(this);
            int orgID = DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Organization);
            if (orgID > 0)
                Organization = new OrganizationAccount(session, orgID);
        }

        public int ID { get; }
        public MqCensusSessionCore Session { get; }
        public DtsRecord DtsRecord { get; }
        public ImportLogger Logger { get; }
        public List<MappedField> MappedFields { get; }
        public ScheduledTask ScheduledTask { get; }
        public OrganizationAccount Organization { get; set; }
        public int TotalProcessed { get; set; }
        public int TotalAdded { get; set; }
        public int TotalErrors { get; set; }
        public int TotalSynchronized { get; set; }

        /// <summary>
        /// The user record IDs the run imported, with the groups each was imported into.
        /// </summary>
        public Dictionary<int, List<string>> ProcessedItems { get; } = new Dictionary<int, List<string>>();

        public List<ImportDefaultValueField> DefaultValues
        {
            get { return _defaultValues; }
        }

        public string Name { get { return Text(RuleFields.Name); } }
        public bool Enabled { get { return Number(RuleFields.Enabled) != 0; } }
        public string ServiceURL { get { return Text(RuleFields.ServiceURL); } }
        public string TenantID { get { return Text(ConfigurationItem.DtsFields.TenantID); } }
        public string ClientID { get { return Text(ConfigurationItem.DtsFields.ClientID); } }
        public string SecretKey { get { return Text(ConfigurationItem.DtsFields.SecretKey); } }
        public string UserName { get { return Text(ConfigurationItem.DtsFields.Username); } }
        public string PassWord { get { return Text(ConfigurationItem.DtsFields.Password); } }
        public int MaxToProcess { get { return Number(RuleFields.MaxToProcess); } }
        public int ImportAuthType { get { return Number(RuleFields.ImportAuthType); } }
        public string UniqueFields { get { return Text(RuleFields.UniqueFields); } }
        public bool UpdateGroupsFromSource { get { return Number(RuleFields.UpdateGroupsFromSource) != 0; } }
        public ImportEntityType EntityType { get { return (ImportEntityType)Number(RuleFields.ImportEntity); } }
        public SourceSystemType SourceSystem { get { return (SourceSystemType)Number(ConfigurationItem.DtsFields.SourceType); } }

        public Enumerations.ImportSource ImportSource
        {
            get { return (Enumerations.ImportSource)SourceSystem; }
        }

        public Enumerations.ImportAddSyncFlags ImportNewItemsAndSync
        {
            get { return (Enumerations.ImportAddSyncFlags)Number(RuleFields.ImportNewItemsAndSync); }
        }

        /// <summary>
        /// The only fields the rule may write ("id;id;..."), or null when it may write all.
        /// </summary>
        public List<int> OnlySyncFields
        {
            get
            {
                string ids = Text(RuleFields.OnlySyncFields);
                if (ids == "")
                    return null;
                return ids.Split(';').Select(MqCenUtils.IfNullL).Where(id => id > 0).ToList();
            }
        }

        private string Text(DeclaredDtsField field)
        {
            return DtsRecord == null ? "" : MqCenUtils.IfNull(DtsRecord.GetFieldValue(field));
        }

        private int Number(DeclaredDtsField field)
        {
            return DtsRecord == null ? 0 : DtsRecord.GetFieldValueL(field);
        }

        public ScheduledTask GetScheduledTask()
        {
            return ScheduledTask;
        }

        /// <summary>
        /// True when the rule is enabled and its interval has passed since its last run.
        /// </summary>
        public bool IsTimeToRun()
        {
            return Enabled && ScheduledTask.IsDue;
        }

        /// <summary>
        /// Starts a run: the counters are set to 0 (unless told otherwise) and the log is cleared.
        /// </summary>
        public void InitializeImport(bool resetCounters = true)
        {
            if (resetCounters)
            {
                TotalProcessed = 0;
                TotalAdded = 0;
                TotalErrors = 0;
                TotalSynchronized = 0;
            }
            ProcessedItems.Clear();
            Logger.Clear();
        }

        /// <summary>
        /// Ends a run: writes the counters and the log to the rule's record.
        /// </summary>
        public void FinalizeImport(int logNumber)
        {
            Logger.LogInformation(DateTime.Now + ": Import finished. Processed: " + TotalProcessed + ", added: " + TotalAdded
                + ", synchronized: " + TotalSynchronized + ", errors: " + TotalErrors);
            FieldValueCollection saveFlds = DtsRecord.FieldValuesToSave();
            SetImportProgressFields(saveFlds, logNumber);
            CommitLog(logNumber, saveFlds);
        }

        public void FinalizeImport(ImportStatus status)
        {
            FinalizeImport(1);
        }

        public void FinalizeImport(Enumerations.CompleteNotifyAction action)
        {
            FinalizeImport(1);
        }

        /// <summary>
        /// Adds the counters to the values to save: log 1 keeps Total_Processed, log 2
        /// Total_Processed2 and its own added and synchronized totals.
        /// </summary>
        public void SetImportProgressFields(FieldValueCollection saveFlds, int logNumber)
        {
            if (logNumber == 2)
            {
                saveFlds.Add(ConfigurationItem.DtsFields.Total_Processed2, TotalProcessed);
                saveFlds.Add(ConfigurationItem.DtsFields.Total_Added2, TotalAdded);
                saveFlds.Add(ConfigurationItem.DtsFields.Total_Synchronized2, TotalSynchronized);
            }
            else
            {
                saveFlds.Add(ConfigurationItem.DtsFields.Total_Processed, TotalProcessed);
                saveFlds.Add(RuleFields.Total_Added, TotalAdded);
                saveFlds.Add(RuleFields.Total_Synchronized, TotalSynchronized);
            }
            saveFlds.Add(RuleFields.Total_Errors, TotalErrors);
        }

        public void CommitLog()
        {
            CommitLog(1);
        }

        /// <summary>
        /// Appends what was logged since the last commit to the rule's Log (1) or Log2 (2) field and
        /// saves it with the other values given.
        /// </summary>
        public void CommitLog(int logNumber, FieldValueCollection saveFlds = null)
        {
            if (DtsRecord == null)
                return;
            if (saveFlds == null)
                saveFlds = DtsRecord.FieldValuesToSave();
            string pending = Logger.TakePending();
            if (pending != "")
            {
                DeclaredDtsField logField = logNumber == 2 ? ConfigurationItem.DtsFields.Log2 : ConfigurationItem.DtsFields.Log;
                saveFlds.Add(logField, MqCenUtils.IfNull(DtsRecord.GetFieldValue(logField)) + pending);
            }
            DtsRecord.Update(saveFlds);
        }

        /// <summary>
        /// Records the end of a run: its time and its status.
        /// </summary>
        public void SetLastRunData(int status)
        {
            FieldValueCollection saveFlds = DtsRecord.FieldValuesToSave();
            saveFlds.Add(ConfigurationItem.DtsFields.LastRun, DateTime.Now);
            saveFlds.Add(RuleFields.LastRunStatus, status);
            DtsRecord.Update(saveFlds);
        }

        public void SetLastRunData(ImportStatus status)
        {
            SetLastRunData((int)status);
        }

        /// <summary>
        /// Sets a default value for this run (in memory); one already there for the field is replaced.
        /// </summary>
        public void AddDefaultValue(DeclaredDtsField field, string value)
        {
            _defaultValues.RemoveAll(d => d.FieldID == field.ID);
            _defaultValues.Add(new ImportDefaultValueField { FieldID = field.ID, DefaultValue = value });
        }

        /// <summary>
        /// The non-empty default values of the fields the project has.
        /// </summary>
        public FieldValueCollection GetDefaultValues(VNProject project)
        {
            FieldValueCollection values = new FieldValueCollection(project);
            foreach (ImportDefaultValueField df in _defaultValues)
            {
                if (!String.IsNullOrEmpty(df.DefaultValue) && project.Fields.Exists(df.FieldID))
                    values.Add(df.FieldID, df.DefaultValue);
            }
            return values;
        }

        /// <summary>
        /// When the rule last finished a run.
        /// </summary>
        public DateTime GetLastCompletedImportTS(VNProject project, bool onlyIfSuccessful)
        {
            if (onlyIfSuccessful && Number(RuleFields.LastRunStatus) != (int)ImportStatus.Success)
                return DateTime.MinValue;
            return DtsRecord.GetFieldValueD(ConfigurationItem.DtsFields.LastRun);
        }

        /// <summary>
        /// The latest import time of the records this rule brought into the project.
        /// </summary>
        public DateTime LastTSRecordImported_Assets(VNProject project)
        {
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.Select("MAX([" + Asset.DtsFields.Last_Imported_Time.Name + "])", project.MainTable);
            st.AddEqualCondition(Asset.DtsFields.IntegrationSource, ID);
            return MqCenUtils.IfNullDate(project.DataStore().ExecuteScalar(st));
        }

        /// <summary>
        /// Saves the schedule (the run's time and the auto-run flag) and the counters.
        /// </summary>
        public void Save()
        {
            FieldValueCollection saveFlds = DtsRecord.FieldValuesToSave();
            saveFlds.Add(ConfigurationItem.DtsFields.LastRun, DateTime.Now);
            saveFlds.Add(RuleFields.AutoRun, ScheduledTask.AutoRunIsSet ? 1 : 0);
            SetImportProgressFields(saveFlds, 1);
            CommitLog(1, saveFlds);
        }
    }

    /// <summary>
    /// The log of an import rule's run: lines are kept until ImportRule.CommitLog writes them to the
    /// rule's record; each also goes to the program's log.
    /// </summary>
    public class ImportLogger
    {
        private readonly StringBuilder _pending = new StringBuilder();

        /// <summary>
        /// Lines above this level are not kept.
        /// </summary>
        public int CurrentLogLevel
        {
            get { return MqEventLog.CurrentLogLevel; }
        }

        public bool ExtraLogging
        {
            get { return CurrentLogLevel >= MqEventLog.EventLogLevel.ExtraLog; }
        }

        public void LogInformation(string message, int level = MqEventLog.EventLogLevel.Information)
        {
            if (level > CurrentLogLevel || String.IsNullOrEmpty(message))
                return;
            MqEventLog.LogInformation(message, level);
            lock (_pending)
                _pending.Append(message).Append("\n");
        }

        public void Clear()
        {
            lock (_pending)
                _pending.Clear();
        }

        internal string TakePending()
        {
            lock (_pending)
            {
                string text = _pending.ToString();
                _pending.Clear();
                return text;
            }
        }
    }

    /// <summary>
    /// The schedule of an import rule: it is due when IntervalInMinutes have passed since LastRun.
    /// </summary>
    public class ScheduledTask
    {
        private readonly ImportRule _rule;
        private bool? _autoRun;

        internal ScheduledTask(ImportRule rule)
        {
            _rule = rule;
        }

        public int IntervalInMinutes
        {
            get { return _rule.DtsRecord == null ? 0 : _rule.DtsRecord.GetFieldValueL(ImportRule.RuleFields.IntervalInMinutes); }
        }

        public DateTime LastRun
        {
            get { return _rule.DtsRecord == null ? DateTime.MinValue : _rule.DtsRecord.GetFieldValueD(ConfigurationItem.DtsFields.LastRun); }
        }

        /// <summary>
        /// Whether the scheduler may start the rule by itself.
        /// </summary>
        public bool AutoRunIsSet
        {
            get
            {
                if (_autoRun == null)
                    _autoRun = _rule.DtsRecord != null && _rule.DtsRecord.GetFieldValueL(ImportRule.RuleFields.AutoRun) != 0;
                return _autoRun.Value;
            }
            set { _autoRun = value; }
        }

        public bool IsDue
        {
            get { return LastRun.AddMinutes(IntervalInMinutes) <= DateTime.Now; }
        }

        public bool IsTimeToRun()
        {
            return IsDue;
        }

        /// <summary>
        /// Records now as the last run.
        /// </summary>
        public void FinishRun()
        {
            _rule.DtsRecord.UpdateField(ConfigurationItem.DtsFields.LastRun, DateTime.Now);
        }
    }
}
