using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

using MqCenCore;
using MqUtilsNET;

namespace MqHRITActionExec
{
    /// <summary>
    /// The actions of the actions project with their execution state, by ID.
    /// </summary>
    public class MqActionCol : IEnumerable
    {
        private readonly Dictionary<int, VNAction> _actions = new Dictionary<int, VNAction>();

        /// <summary>
        /// Reads the actions that meet the filter (SQL on tblDts; "" for all), in ID order. The
        /// actions' own store holds all an action needs; the resources store is not read.
        /// </summary>
        public void Load(string filter, CyneZo.VNDataStore actionsDS, CyneZo.VNDataStore resourcesDS)
        {
            _actions.Clear();
            string sql = "SELECT [tblDts].*, [e].[nStatus], [e].[nTicketID] FROM [tblDts] " +
                         "LEFT JOIN [" + VNAction.EXEC_TABLE + "] [e] ON [e].[nActionID] = [tblDts].[nID]" +
                         (String.IsNullOrEmpty(filter) ? "" : " WHERE " + filter) + " ORDER BY [tblDts].[nID]";
            DataSet ds = actionsDS.ExecuteQuery(sql);
            if (ds == null)
                return;
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                VNAction action = new VNAction(row);
                _actions[action.ID] = action;
            }
            MqEventLog.LogInformation("MqActionCol.Load, " + _actions.Count + " actions");
        }

        public int Count
        {
            get { return _actions.Count; }
        }

        public bool Exists(int actionId)
        {
            return _actions.ContainsKey(actionId);
        }

        /// <summary>
        /// The action, or null when it is not in the collection.
        /// </summary>
        public VNAction Item(int actionId)
        {
            VNAction action;
            _actions.TryGetValue(actionId, out action);
            return action;
        }

        public IEnumerator GetEnumerator()
        {
            return _actions.Values.GetEnumerator();
        }
    }
}
