using System.Data;

using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    public partial class UserAccount
    {
        /// <summary>
        /// Links of employees to resources in the resources database: nEmpID, nResID, and nRoleID,
        /// the job or role the resource came with.
        /// </summary>
        public const string RESOURCE_LINK_TABLE = "tblEmpRes";

        private readonly MqCensusSessionCore _session;

        /// <summary>
        /// Ends the account: Status Terminated, no more logging in, and each resource linked to
        /// the user that is not de-provisioned yet is marked DeprovisionFailed, so that it is set
        /// Deprovisioned once its actions are done.
        /// </summary>
        public void Terminate()
        {
            MqEventLog.LogInformation("UserAccount.Terminate " + ID);
            FieldValueCollection values = new FieldValueCollection(_session.Projects.GetUsersProject());
            values.Add(DtsFields.Status, VNUser.UserStatus.Terminated);
            values.Add(DtsFields.Can_Log_In, 0);
            _session.Projects.GetUsersProject().Records.Update(new[] { ID }, values);

            VNProject resources = _session.Projects.Get(VNProject.ProjTemplate.Resources);
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.Select("nResID", RESOURCE_LINK_TABLE);
            st.AddEqualCondition("nEmpID", ID);
            DataSet ds = resources.DataStore().ExecuteQuery(st);
            if (ds == null)
                return;
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                Asset asset = new Asset(resources, MqCenUtils.IfNullL(row[0]));
                if (asset.GetStatus() != (int)VNAsset.AssetProvisionStatus.Deprovisioned)
                    asset.SetProvisioningStatus((int)VNAsset.AssetProvisionStatus.DeprovisionFailed);
            }
        }
    }
}
