using System;
using System.Data;
using System.Linq;

using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// A resource's provisioning: its Status and the actions defined for it (tblActRes of the
    /// resources database: nActID, nResID, and nStatus, the resource status the action is for).
    /// </summary>
    public partial class Asset
    {
        public const string ACTION_LINK_TABLE = "tblActRes";

        private DtsRecord _record
        {
            get { return DtsRecAsset; }
        }

        public int ID
        {
            get { return _record.ID; }
        }

        public int GetStatus()
        {
            return _record.GetFieldValueL(DtsFields.Status);
        }

        public bool SetProvisioningStatus(int status)
        {
            MqEventLog.LogInformation("Asset " + ID + ", provisioning status " + (VNAsset.AssetProvisionStatus)status);
            return _record.UpdateField(DtsFields.Status, status);
        }

        /// <summary>
        /// The actions defined for the resource and the given status; 0 gives those of every
        /// status. Empty when there are none, null when they could not be read.
        /// </summary>
        public int[] GetDefinedActionIDs(int resourceStatus)
        {
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.Select("nActID", ACTION_LINK_TABLE);
            st.AddEqualCondition("nResID", ID);
            if (resourceStatus != 0)
                st.AddEqualCondition("nStatus", resourceStatus);
            DataSet ds = _record.Project.DataStore().ExecuteQuery(st);
            return ds?.Tables[0].Rows.Cast<DataRow>().Select(r => MqCenUtils.IfNullL(r[0])).ToArray();
        }
    }
}
