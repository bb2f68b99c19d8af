using System;
using System.Data;

using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// Per-user settings: one text value per setting ID and user, in tblUserOptions of the users
    /// store.
    /// </summary>
    public class MqUserOptions
    {
        private const string TABLE = "tblUserOptions";
        private readonly MqCensusSessionCore _session;

        public MqUserOptions(MqCensusSessionCore session)
        {
            _session = session;
        }

        private VNDataStore Store
        {
            get { return _session.GetUsersDataStore(); }
        }

        /// <summary>
        /// The user's value of the setting; "" when it was never saved.
        /// </summary>
        public string GetSettingValue(int settingID, int userID)
        {
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.Select("tValue", TABLE);
            st.AddEqualCondition("nSettingID", settingID);
            st.AddEqualCondition("nUserID", userID);
            DataSet ds = Store.ExecuteQuery(st);
            return ds.Tables[0].Rows.Count == 0 ? "" : MqCenUtils.IfNull(ds.Tables[0].Rows[0][0]);
        }

        /// <summary>
        /// Saves the user's value of the setting, replacing the one saved before.
        /// </summary>
        public void SaveSettingValue(int settingID, int userID, string value)
        {
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.Start_Delete(TABLE);
            st.AddEqualCondition("nSettingID", settingID);
            st.AddEqualCondition("nUserID", userID);
            Store.ExecuteNonQuery(st);

            st = new SQLStatementBuilder();
            st.Start_Insert(TABLE);
            st.AddInsertField("nSettingID", settingID);
            st.AddInsertField("nUserID", userID);
            st.AddInsertField("tValue", value);
            st.FinishInsert();
            Store.ExecuteNonQuery(st);
        }
    }
}
