using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// The forms a query's result can take.
    /// </summary>
    public enum QueryStyle
    {
        /// <summary>One row per value of the given fields (choice names for choice fields), with
        /// the number of records as the last column.</summary>
        GUI,
        /// <summary>One row, one column: the number of records the query selects.</summary>
        Count,
        SelectedCount
    }

    /// <summary>
    /// Runs a project's saved queries. A query is a row of tblQueries in the definitions store: its
    /// project and its condition (tWhere, SQL on the project's records table). Query 0 selects
    /// every record.
    /// </summary>
    public class MqQueryEngine
    {
        private readonly VNProject _project;

        public MqQueryEngine(VNProject project)
        {
            _project = project;
        }

        /// <summary>
        /// The condition of the project's query; "" for query 0. A query of another project or
        /// none with this ID throws.
        /// </summary>
        public string GetQueryCondition(int queryID)
        {
            if (queryID == 0)
                return "";
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.Select("tWhere", "tblQueries");
            st.AddEqualCondition("nID", queryID);
            st.AddEqualCondition("nProjectID", _project.ID);
            DataSet ds = _project.DataStore(VNDataStore.DataStoreType.cenDef).ExecuteQuery(st);
            if (ds.Tables[0].Rows.Count == 0)
                throw new ArgumentException("Query " + queryID + " is not a query of project " + _project.Name);
            return MqCenUtils.IfNull(ds.Tables[0].Rows[0][0]);
        }

        /// <summary>
        /// Runs the query in the given style. Field IDs of 0 are ignored.
        /// </summary>
        public DataSet GetQueryDataSet(int queryID, int[] fieldIDs, QueryStyle style)
        {
            string where = GetQueryCondition(queryID);
            string from = " FROM " + MqCenUtils.BracketString(_project.MainTable) + (where == "" ? "" : " WHERE (" + where + ")");
            if (style != QueryStyle.GUI)
                return _project.ExecuteQuery("SELECT COUNT(*)" + from);

            List<Field> fields = fieldIDs.Where(id => id != 0).Select(id => _project.Fields.GetField(id)).ToList();
            string columns = String.Join(", ", fields.Select(f => MqCenUtils.BracketString(f.Name)));
            DataSet ds = fields.Count == 0
                ? _project.ExecuteQuery("SELECT COUNT(*)" + from)
                : _project.ExecuteQuery("SELECT " + columns + ", COUNT(*)" + from + " GROUP BY " + columns + " ORDER BY " + columns);

            // Choice fields show their choice names: the columns become text.
            DataTable result = new DataTable();
            foreach (Field f in fields)
                result.Columns.Add(f.Name, typeof(string));
            result.Columns.Add("Count", typeof(int));
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                object[] values = new object[fields.Count + 1];
                for (int i = 0; i < fields.Count; i++)
                {
                    string value = MqCenUtils.IfNull(row[i]);
                    values[i] = value == "" ? value : fields[i].ConvertToChoiceNameIfNeeded(value);
                }
                values[fields.Count] = MqCenUtils.IfNullL(row[fields.Count]);
                result.Rows.Add(values);
            }
            DataSet resultSet = new DataSet();
            resultSet.Tables.Add(result);
            return resultSet;
        }

        /// <summary>
        /// The number of records the query selects.
        /// </summary>
        public int GetCount(int queryID)
        {
            return MqCenUtils.IfNullL(GetQueryDataSet(queryID, new int[0], QueryStyle.Count).Tables[0].Rows[0][0]);
        }
    }
}
