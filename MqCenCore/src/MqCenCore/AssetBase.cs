using System;

using CyneZo;

namespace MqCenCore
{
    /// <summary>
    /// A device to import into the assets project: the field values to write (AdditionalData), of
    /// which the key values are also properties.
    /// </summary>
    public partial class AssetBase
    {
        public AssetBase(VNProject project)
        {
            AdditionalData = new FieldValueCollection(project);
        }

        public int ID { get; set; }
        public FieldValueCollection AdditionalData { get; set; }

        public string Name { get { return AdditionalData.GetValueS(Asset.DtsFields.Name); } set { AdditionalData.Add(Asset.DtsFields.Name, value); } }
        public string SerialNumber { get { return AdditionalData.GetValueS(Asset.DtsFields.SerialNumber); } set { AdditionalData.Add(Asset.DtsFields.SerialNumber, value); } }
        public string AssetTag { get { return AdditionalData.GetValueS(Asset.DtsFields.AssetTag); } set { AdditionalData.Add(Asset.DtsFields.AssetTag, value); } }
        public int AssetType { get { return AdditionalData.GetValueL(Asset.DtsFields.AssetType); } set { AdditionalData.Add(Asset.DtsFields.AssetType, value); } }
        public string ExternalID { get { return AdditionalData.GetValueS(Asset.DtsFields.ExternalID); } set { AdditionalData.Add(Asset.DtsFields.ExternalID, value); } }
        public string PrimaryUser { get { return AdditionalData.GetValueS(Asset.DtsFields.Primary_User); } set { AdditionalData.Add(Asset.DtsFields.Primary_User, value); } }
        public int AllocatedToPerson { get { return AdditionalData.GetValueL(Asset.DtsFields.Allocated_To_Person); } set { AdditionalData.Add(Asset.DtsFields.Allocated_To_Person, value); } }
        public string ToDoActions { get { return AdditionalData.GetValueS(Asset.DtsFields.ToDoActions); } set { AdditionalData.Add(Asset.DtsFields.ToDoActions, value); } }
    }

    /// <summary>
    /// The asset types: the choices of the assets' AssetType field.
    /// </summary>
    public class AssetTypeCollection
    {
        private readonly VNProject _project;

        public AssetTypeCollection(VNProject project)
        {
            _project = project;
        }

        /// <summary>
        /// The type whose ID or name is given, or null.
        /// </summary>
        public AssetType Get(string nameOrID)
        {
            Field field = _project.Fields.GetField(Asset.DtsFields.AssetType);
            int id = field.ConvertToChoiceIDIfNeeded(nameOrID);
            return id > 0 && field.ChoiceValues.ValueExists(id) ? new AssetType { ID = id, Name = field.ChoiceValues.GetName(id) } : null;
        }
    }

    public class AssetType
    {
        public int ID { get; set; }
        public string Name { get; set; } = "";
    }

    public static class Constants
    {
        public static class Project
        {
            public static class Assets
            {
                public const VNProject.ProjTemplate TID = VNProject.ProjTemplate.Asset;
            }
        }
    }

    /// <summary>
    /// The edition of the program the session runs: the school edition (feedsr) is set by the
    /// global setting ApplicationMode.
    /// </summary>
    public class VIZOREdition
    {
        public enum EditionEnum
        {
            standard,
            feedsr
        }

        internal VIZOREdition(MqCensusSessionCore session)
        {
            EditionEnum edition;
            Edition = Enum.TryParse(session.Settings.GetSettingValue(ConfigurationItemManager.Setting.ApplicationMode), true, out edition) ? edition : EditionEnum.standard;
        }

        public EditionEnum Edition { get; }
    }

    public partial class MqCensusSessionCore
    {
        public VIZOREdition Edition
        {
            get { return new VIZOREdition(this); }
        }
    }
}
