using System;
using System.Linq;

namespace MqCenCore
{
    public partial class Asset
    {
        /// <summary>
        /// The actions a device can be asked to run (the choices of ToDoActions, by ID).
        /// DisableDevice is another name of disable.
        /// </summary>
        public enum Action
        {
            disable = 1,
            DisableDevice = disable,
            reenable = 2,
            depro_diff_model_replacement = 3,
            depro_retiring_device = 4,
            depro_same_model_replacement = 5,
            depro_upgrade_transfer = 6,
            chr_wipe_users = 7,
            chr_powerwash = 8,
            chr_reboot = 9
        }

        /// <summary>
        /// The values of the Status field (as StatusLifeCycle).
        /// </summary>
        public enum Status
        {
            In_Stock = StatusLifeCycle.In_Stock,
            ForRepair = StatusLifeCycle.ForRepair,
            Lost = StatusLifeCycle.Lost
        }

        public Asset(DtsRecord record)
        {
            DtsRecAsset = record;
            ExternalID = record.GetFieldValueS(DtsFields.ExternalID);
            SerialNumber = record.GetFieldValueS(DtsFields.SerialNumber);
        }

        public Asset(VNProject project, int id) : this(new DtsRecord(project, id))
        {
        }

        public DtsRecord DtsRecAsset { get; }
        public string ExternalID { get; set; }
        public string SerialNumber { get; set; }

        /// <summary>
        /// The asset's record as an AssetBase with its keys.
        /// </summary>
        public static implicit operator AssetBase(Asset asset)
        {
            AssetBase b = new AssetBase(asset.DtsRecAsset, DtsFields.AssetTag);
            b.ExternalID = asset.ExternalID;
            b.SerialNumber = asset.SerialNumber;
            return b;
        }
    }

    public partial class AssetBase
    {
        /// <summary>
        /// The record's ID and the given fields: key fields into their properties, every one (as
        /// text, a choice by its name) into AdditionalData.
        /// </summary>
        public AssetBase(DtsRecord record, params DeclaredDtsField[] fieldsToLoad) : this(record.Project)
        {
            ID = record.ID;
            foreach (DeclaredDtsField field in fieldsToLoad)
            {
                string value = record.GetFieldValueS(field);
                AdditionalData.Add(field, value);
                if (field.ID == Asset.DtsFields.SerialNumber.ID) SerialNumber = value;
                else if (field.ID == Asset.DtsFields.ExternalID.ID) ExternalID = value;
                else if (field.ID == Asset.DtsFields.AssetTag.ID) AssetTag = value;
                else if (field.ID == Asset.DtsFields.Name.ID) Name = value;
                else if (field.ID == Asset.DtsFields.Primary_User.ID) PrimaryUser = value;
                else if (field.ID == Asset.DtsFields.ToDoActions.ID) ToDoActions = value;
                else if (field.ID == Asset.DtsFields.Allocated_To_Person.ID) AllocatedToPerson = record.GetFieldValueL(field);
                else if (field.ID == Asset.DtsFields.AssetType.ID) AssetType = record.GetFieldValueL(field);
            }
        }
    }
}
