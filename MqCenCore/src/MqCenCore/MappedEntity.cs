using System.Collections.Generic;
using System.Data;

using MqUtilsNET;

namespace MqCenCore
{
    public partial class ImportRule
    {
        public const string TBL_MAPPED_GROUPS = "tblImportMappedGroups";

        private MappedEntityCollection _mappedGroups;

        /// <summary>
        /// The outside groups mapped to local user groups.
        /// </summary>
        public MappedEntityCollection MappedGroups
        {
            get { return _mappedGroups ?? (_mappedGroups = MappedEntityCollection.Load(Session, ID)); }
        }
    }

    /// <summary>
    /// An outside group and the local group it maps to.
    /// </summary>
    public class MappedEntity
    {
        public string ExternalName { get; set; } = "";
        public string InternalName { get; set; } = "";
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
    }
}
