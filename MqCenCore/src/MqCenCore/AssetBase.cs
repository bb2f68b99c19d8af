using System;

using CyneZo;

namespace MqCenCore
{
    /// <summary>
    /// A device to import into the assets project: its key values and the other field values to
    /// write (AdditionalData).
    /// </summary>
    public class AssetBase
    {
        public AssetBase(VNProject project)
        {
            AdditionalData = new FieldValueCollection(project);
        }

        public int ID { get; set; }
        public string Name { get; set; } = "";
        public string SerialNumber { get; set; } = "";
        public string AssetTag { get; set; } = "";
        public int AssetType { get; set; }
        public string ExternalID { get; set; } = "";
        public string PrimaryUser { get; set; } = "";
        public int AllocatedToPerson { get; set; }
        public string ToDoActions { get; set; } = "";
        public FieldValueCollection AdditionalData { get; set; }
    }

    /// <summary>
    /// Adds assets of a type to the assets project.
    /// </summary>
    public class AssetCreator
    {
        private readonly VNProject _project;

        public AssetCreator(VNProject assetsProject)
        {
            _project = assetsProject;
        }

        /// <summary>
        /// Adds an asset of the type with the values and returns its ID; 0 when it could not be
        /// added (the reason is in results).
        /// </summary>
        public int Create(int assetTypeID, FieldValueCollection values, out UpdatableDtsRecord.UpdateResults results)
        {
            results = new UpdatableDtsRecord.UpdateResults();
            FieldValueCollection toSave = _project.FieldValuesToSave();
            toSave.Add(values.List);
            toSave.Add(Asset.DtsFields.AssetType, assetTypeID);
            int id = _project.Records.Create(toSave);
            results.Message = id > 0 ? "Added record " + id : "The asset could not be added to " + _project.Name;
            return Math.Max(id, 0);
        }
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
