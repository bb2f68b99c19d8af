using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// Loads the import rules of the configuration-item project.
    /// </summary>
    public static class ImportRuleCollection
    {
        /// <summary>
        /// The rules that import this kind of record from this source, by ID.
        /// </summary>
        public static List<ImportRule> Load(ImportRule.ImportEntityType entity, ImportRule.SourceSystemType source, MqCensusSessionCore session)
        {
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.AddEqualCondition(ImportRule.RuleFields.ImportEntity, (int)entity);
            st.AddEqualCondition(ConfigurationItem.DtsFields.SourceType, (int)source);
            int[] ids = session.Projects.Get(VNProject.ProjTemplate._28_Config_Import_Export).Records.GetIDs(st);
            return ids.Select(id => new ImportRule(session, id)).ToList();
        }

        public static List<ImportRule> LoadEnabled(ImportRule.ImportEntityType entity, ImportRule.SourceSystemType source, MqCensusSessionCore session)
        {
            return Load(entity, source, session).Where(r => r.Enabled).ToList();
        }

        /// <summary>
        /// The rule of lowest ID that imports this kind of record from this source; null when there
        /// is none.
        /// </summary>
        public static ImportRule GetFirst(ImportRule.ImportEntityType entity, ImportRule.SourceSystemType source, MqCensusSessionCore session)
        {
            return Load(entity, source, session).OrderBy(r => r.ID).FirstOrDefault();
        }

        public static ImportRule Get(int id, MqCensusSessionCore session)
        {
            return session.Projects.Get(VNProject.ProjTemplate._28_Config_Import_Export).Records.GetRecord(id) == null ? null : new ImportRule(session, id);
        }
    }

    /// <summary>
    /// How one run of an import goes; values left unset take the rule's.
    /// </summary>
    public class ImportProcessParameters
    {
        public ImportRule.ImportNewItemsAndSyncEnum ImportNewItemsAndSync { get; set; } = ImportRule.ImportNewItemsAndSyncEnum.Not_Set;
        public bool ResetCountersOnStart { get; set; }
        public string FirstLogHeader { get; set; } = "";
        public int EstimatedTotalToProcess { get; set; }
        public string ImportItemOnly { get; set; } = "";
        public bool QueryNewEntitiesOnly { get; set; }
        public int LogNumber { get; set; } = 1;
        public bool UseImportContinuation { get; set; }
        public bool OnlySaveFieldsIfEmptyInTheDB { get; set; }
        public DateTime ImportFromTS { get; set; } = DateTime.MaxValue;
        public DateTime ImportUntilTS { get; set; } = DateTime.MaxValue;
        public string OverWrite_Source_Filter_1 { get; set; } = "";
        public bool ImportMinimumSourceInfo { get; set; }
    }

    /// <summary>
    /// A source column (ExternalFieldName) of an import rule and the field it fills.
    /// </summary>
    public class MappedField
    {
        public MappedField(MqCensusSessionCore session, int importRuleID)
        {
            ImportRuleID = importRuleID;
        }

        public int ImportRuleID { get; }
        public string ExternalFieldName { get; set; } = "";
        public int FieldID { get; set; }
        public bool CreateChoiceValIfMissing { get; set; }
        public bool Disabled { get; set; }

        /// <summary>
        /// True when the project has the field.
        /// </summary>
        public bool IsValidForSpecificImport(VNProject project)
        {
            return project.Fields.Exists(FieldID);
        }

        /// <summary>
        /// The rule's mappings, from tblImportMappedFields of the configuration store.
        /// </summary>
        internal static List<MappedField> Load(MqCensusSessionCore session, int ruleID)
        {
            List<MappedField> fields = new List<MappedField>();
            foreach (DataRow row in RuleRows(session, ImportRule.TBL_MAPPED_FIELDS, ruleID))
            {
                fields.Add(new MappedField(session, ruleID)
                {
                    ExternalFieldName = MqCenUtils.IfNull(row["tExternalFieldName"]),
                    FieldID = MqCenUtils.IfNullL(row["nFieldID"]),
                    CreateChoiceValIfMissing = MqCenUtils.IfNullBoolean(row["fCreateChoiceValIfMissing"]),
                    Disabled = MqCenUtils.IfNullBoolean(row["fDisabled"])
                });
            }
            return fields;
        }

        internal static IEnumerable<DataRow> RuleRows(MqCensusSessionCore session, string table, int ruleID)
        {
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.SelectAll(table);
            st.AddEqualCondition("nImportRuleID", ruleID);
            st.OrderBy("nID", OrderDirection.Ascending);
            DataSet ds = session.DataStore(VNDataStore.DataStoreType.Config).ExecuteQuery(st);
            return ds == null ? new DataRow[0] : ds.Tables[0].Rows.Cast<DataRow>();
        }
    }

    /// <summary>
    /// A value an import rule gives a field of every record it imports.
    /// </summary>
    public class ImportDefaultValueField
    {
        public int FieldID { get; set; }
        public string DefaultValue { get; set; } = "";

        internal static List<ImportDefaultValueField> Load(MqCensusSessionCore session, int ruleID)
        {
            return MappedField.RuleRows(session, ImportRule.TBL_DEFAULT_VALUES, ruleID)
                .Select(r => new ImportDefaultValueField { FieldID = MqCenUtils.IfNullL(r["nFieldID"]), DefaultValue = MqCenUtils.IfNull(r["tDefaultValue"]) })
                .ToList();
        }
    }

    /// <summary>
    /// A source row read through a rule's mappings: a field's value is the value of the column
    /// mapped to it.
    /// </summary>
    public class MappedDataRow
    {
        private readonly List<MappedField> _mappedFields;

        public MappedDataRow(List<MappedField> mappedFields, DataRow row)
        {
            _mappedFields = mappedFields;
            VNDataRow = new VNDataRow(row);
        }

        public VNDataRow VNDataRow { get; }

        public string Get(DeclaredDtsField field)
        {
            return Get(field.ID);
        }

        public string Get(Field field)
        {
            return Get(field.ID);
        }

        /// <summary>
        /// The value of the first enabled column mapped to the field; "" when none is.
        /// </summary>
        public string Get(int fieldID)
        {
            string column = Column(fieldID);
            return column == null ? "" : VNDataRow.Get(column);
        }

        /// <summary>
        /// Sets the column mapped to the field; nothing when none is.
        /// </summary>
        public void Set(DeclaredDtsField field, string value)
        {
            string column = Column(field.ID);
            if (column != null)
                VNDataRow.DataRow[column] = value;
        }

        private string Column(int fieldID)
        {
            MappedField mapped = _mappedFields.FirstOrDefault(m => m.FieldID == fieldID && !m.Disabled && VNDataRow.ColumnExists(VNDataRow.DataRow, m.ExternalFieldName));
            return mapped == null ? null : VNDataRow.DataRow.Table.Columns[mapped.ExternalFieldName].ColumnName;
        }
    }

    /// <summary>
    /// An import rule that brings devices into the assets project from files.
    /// </summary>
    public class DeviceImportRule
    {
        public DeviceImportRule(ImportRule rule)
        {
            ImpRuleDefinition = rule;
        }

        public ImportRule ImpRuleDefinition { get; }

        public ScheduledTask ScheduledTask
        {
            get { return ImpRuleDefinition.ScheduledTask; }
        }

        public bool Enabled
        {
            get { return ImpRuleDefinition.Enabled; }
        }
    }

    /// <summary>
    /// The session's import rules that read files (source Excel).
    /// </summary>
    public class RulesCollection
    {
        private readonly MqCensusSessionCore _session;

        internal RulesCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        public IEnumerable<RecordImporter.UserImportRule> UserImportRules
        {
            get { return ImportRuleCollection.Load(ImportRule.ImportEntityType.Users, ImportRule.SourceSystemType.Excel, _session).Select(r => new RecordImporter.UserImportRule(_session, r)); }
        }

        public IEnumerable<DeviceImportRule> DeviceImportRules
        {
            get { return ImportRuleCollection.Load(ImportRule.ImportEntityType.Asset, ImportRule.SourceSystemType.Excel, _session).Select(r => new DeviceImportRule(r)); }
        }
    }

    /// <summary>
    /// The session's projects, by template.
    /// </summary>
    public class DataAccess
    {
        private readonly MqCensusSessionCore _session;

        internal DataAccess(MqCensusSessionCore session)
        {
            _session = session;
        }

        public VNProject GetProject(VNProject.ProjTemplate template)
        {
            return _session.Projects.Get(template);
        }
    }

    public partial class MqCensusSessionCore
    {
        private UserAccountCollection _userAccounts;
        private VNLocationCollection _locations;

        public UserAccountCollection UserAccounts
        {
            get { return _userAccounts ?? (_userAccounts = new UserAccountCollection(this)); }
        }

        public VNLocationCollection Locations
        {
            get { return _locations ?? (_locations = new VNLocationCollection(this)); }
        }

        public OrganizationCollection Organizations
        {
            get { return new OrganizationCollection(this); }
        }

        public RulesCollection Rules
        {
            get { return new RulesCollection(this); }
        }

        public DataAccess Data
        {
            get { return new DataAccess(this); }
        }
    }

    public partial class ProjectCollection
    {
        /// <summary>
        /// The project that holds the import rules and their files.
        /// </summary>
        public Task<VNProject> GetImportFilesProject(MqCensusSessionCore session)
        {
            return Task.FromResult(session.Projects.Get(VNProject.ProjTemplate.ImportSource));
        }
    }
}
