using System;
using System.Collections.Generic;
using System.Linq;

using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    public partial class Asset
    {
        /// <summary>
        /// How an asset is tracked: by itself, or as a bundle of the assets it holds.
        /// </summary>
        public enum TrackAs
        {
            Single = 1,
            Bundle = 2
        }

        /// <summary>
        /// The check options: 1 checks in, 2 checks out, 3 sends for repair.
        /// </summary>
        public const int CHECK_IN = 1, CHECK_OUT = 2, CHECK_REPAIR = 3;

        /// <summary>
        /// Whether an asset of this status may take the check option: a lost asset none, one
        /// out or in repair may come in, one in stock may go out, and one in stock or out may go
        /// to repair.
        /// </summary>
        public static bool IsValidNewStatus(int checkOption, StatusLifeCycle status)
        {
            switch (checkOption)
            {
                case CHECK_IN:
                    return status == StatusLifeCycle.Deployed || status == StatusLifeCycle.ForRepair;
                case CHECK_OUT:
                    return status == StatusLifeCycle.In_Stock;
                case CHECK_REPAIR:
                    return status == StatusLifeCycle.In_Stock || status == StatusLifeCycle.Deployed;
                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// Makes assets: a record of the asset type, in stock unless the values say otherwise, at
    /// revision 1.
    /// </summary>
    public class AssetCreator
    {
        private readonly VNProject _assets;

        public AssetCreator(VNProject assetsProject)
        {
            _assets = assetsProject;
        }

        /// <summary>
        /// The new asset's ID; 0 when the values are not valid (results.Message says why) or it
        /// could not be written.
        /// </summary>
        public int Create(int assetType, FieldValueCollection values, out UpdatableDtsRecord.UpdateResults results)
        {
            FieldValueCollection toSave = new FieldValueCollection(_assets);
            toSave.Add(values.List);
            toSave.Add(Asset.DtsFields.AssetType, assetType);
            if (toSave.Get(Asset.DtsFields.Status) == null)
                toSave.Add(Asset.DtsFields.Status, (int)Asset.StatusLifeCycle.In_Stock);
            toSave.Add(DtsRecord.FIELD_REVISION, 1);
            results = new UpdatableDtsRecord.UpdateResults { Message = toSave.Validate() };
            if (results.Message != "")
                return 0;
            int id = _assets.Records.Create(toSave);
            if (id < 0)
                results.Message = "The asset could not be written.";
            return Math.Max(id, 0);
        }
    }

    /// <summary>
    /// Hands assets to people.
    /// </summary>
    public class AssetAllocator
    {
        private readonly VNProject _assets;

        public AssetAllocator(VNProject assetsProject)
        {
            _assets = assetsProject;
        }

        /// <summary>
        /// Allocates to the person the first asset of the type that is in stock and allocated to
        /// nobody, and marks it deployed; with createIfNone, a new asset of the type when there is
        /// none. The asset's ID, or 0 with the reason in message.
        /// </summary>
        public int AssignBasedOnAllocationRule(int assetType, int allocatedTo, bool createIfNone, out string message)
        {
            message = "";
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.AddEqualCondition(Asset.DtsFields.AssetType.Name, assetType);
            st.AddEqualCondition(Asset.DtsFields.Status.Name, (int)Asset.StatusLifeCycle.In_Stock);
            st.AndToAllWhere("COALESCE([" + Asset.DtsFields.Allocated_To_Person.Name + "], 0) = 0");
            int id = _assets.Records.GetFirstID(st);
            if (id == ChoiceTable.ID_NotFound)
            {
                if (!createIfNone)
                {
                    message = "No asset of type " + assetType + " is in stock.";
                    return 0;
                }
                UpdatableDtsRecord.UpdateResults results;
                id = new AssetCreator(_assets).Create(assetType, _assets.FieldValuesToSave(), out results);
                message = results.Message;
                if (id == 0)
                    return 0;
            }
            FieldValueCollection values = _assets.FieldValuesToSave();
            values.Add(Asset.DtsFields.Allocated_To_Person, allocatedTo);
            values.Add(Asset.DtsFields.Status, (int)Asset.StatusLifeCycle.Deployed);
            _assets.Records.GetRecord(id).Update(values);
            return id;
        }
    }

    /// <summary>
    /// The settings for adding assets: the field that, after the serial number, tells assets apart.
    /// </summary>
    public class AddAssetConfig
    {
        private readonly MqCensusSessionCore _session;

        public AddAssetConfig(MqCensusSessionCore session)
        {
            _session = session;
        }

        public int SecondaryUniqueFieldID { get; private set; }

        public void Load()
        {
            SecondaryUniqueFieldID = _session.Settings.GetSettingValueL(ConfigurationItemManager.Setting.DevicesSecondaryUniqueFieldID);
        }
    }

    /// <summary>
    /// Several records that share values: each row gives the values of the unique fields,
    /// separated by commas or tabs, in their order.
    /// </summary>
    public class MultiDtsRecord
    {
        private readonly VNProject _project;
        private readonly List<FieldValue> _common;
        private readonly int[] _uniqueFields;

        public MultiDtsRecord(VNProject project, List<FieldValue> commonValues, int[] uniqueFields)
        {
            _project = project;
            _common = commonValues ?? new List<FieldValue>();
            _uniqueFields = uniqueFields ?? new int[0];
        }

        /// <summary>
        /// The shared values with the row's values of the unique fields.
        /// </summary>
        public FieldValueCollection GetFieldValues(string row)
        {
            FieldValueCollection values = new FieldValueCollection(_project);
            values.Add(_common);
            string[] cells = row.Split(new[] { ',', '\t' });
            for (int i = 0; i < _uniqueFields.Length && i < cells.Length; i++)
                values.Add(_uniqueFields[i], cells[i].Trim());
            return values;
        }
    }

    /// <summary>
    /// The records a record holds in a field, as a list of IDs separated by semicolons.
    /// </summary>
    public class SubRecordCollection
    {
        public SubRecordCollection(DtsRecord parent, DeclaredDtsField field)
        {
            IDs = MqCenUtils.IfNull(parent.GetFieldValue(field)).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(MqCenUtils.IsNumeric).Select(MqCenUtils.IfNullL).ToList();
        }

        public List<int> IDs { get; }
    }

    public static class GeoUtilities
    {
        /// <summary>
        /// The great-circle distance in km between two points given in degrees.
        /// </summary>
        public static double CalculateDistanceKm(decimal lat1, decimal lon1, decimal lat2, decimal lon2)
        {
            const double R = 6371.0;
            double dLat = ToRad((double)(lat2 - lat1)), dLon = ToRad((double)(lon2 - lon1));
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                       Math.Cos(ToRad((double)lat1)) * Math.Cos(ToRad((double)lat2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return 2 * R * Math.Asin(Math.Min(1, Math.Sqrt(a)));
        }

        private static double ToRad(double degrees)
        {
            return degrees * Math.PI / 180;
        }
    }
}
