using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// A list layout: the fields a list shows, in order (tblListLayouts, tFields = IDs joined by commas).
    /// </summary>
    public class ListLayout
    {
        private readonly string _fields;

        internal ListLayout(DataRow row)
        {
            ID = VNDataRow.GetL(row, "nID");
            _fields = VNDataRow.Get(row, "tFields");
        }

        public int ID { get; }

        public int[] GetFieldIDs()
        {
            return _fields.Split(',').Where(MqCenUtils.IsNumeric).Select(MqCenUtils.IfNullL).ToArray();
        }
    }

    public class ListLayoutCollection
    {
        private readonly VNProject _project;

        internal ListLayoutCollection(VNProject project)
        {
            _project = project;
        }

        /// <summary>
        /// The project's layout, or null.
        /// </summary>
        public ListLayout Get(int id)
        {
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.SelectAll("tblListLayouts");
            st.AddEqualCondition("nID", id);
            st.AddEqualCondition("nProjectID", _project.ID);
            VNDataRow row = _project.DataStore(VNDataStore.DataStoreType.cenDef).GetRow(st);
            return row == null ? null : new ListLayout(row.DataRow);
        }
    }

    /// <summary>
    /// A saved query of a project (tblSystemCustomQueries in the project's store): its
    /// condition on the records (tWhere, SQL) and its default sort and layout.
    /// </summary>
    public partial class VNQuery
    {
        public int ID { get; set; }
        public string Name { get; set; } = "";
        public string Caption { get; set; } = "";
        public int OwnerID { get; set; }
        public int DefaultSortID { get; set; }
        public int DefaultLayoutID { get; set; }
        public string Where { get; set; } = "";
    }

    public partial class VNQueryCollection
    {
        public const string TABLE = "tblSystemCustomQueries";
        private readonly VNProject _project;
        private readonly Dictionary<int, VNQuery> _loaded = new Dictionary<int, VNQuery>();

        internal VNQueryCollection(VNProject project)
        {
            _project = project;
        }

        public bool Exists(int id)
        {
            return Get(id) != null;
        }

        /// <summary>
        /// The query, or null.
        /// </summary>
        public VNQuery Get(int id)
        {
            VNQuery query;
            if (_loaded.TryGetValue(id, out query))
                return query;
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.SelectAll(TABLE);
            st.AddEqualCondition("nID", id);
            VNDataRow row = _project.DataStore().GetRow(st);
            if (row == null)
                return null;
            return _loaded[id] = new VNQuery
            {
                Project = _project,
                ConditionExpressions = ConditionExpressionCollection.Load(_project, row.Get("tConditions"), row.Get("tWhere")),
                ID = id,
                Name = row.Get("tName"),
                Caption = row.Get("tCaption"),
                OwnerID = row.GetL("nOwnerID"),
                DefaultSortID = row.GetL("nDefaultSortID"),
                DefaultLayoutID = row.GetL("nDefaultLayoutID"),
                Where = row.Get("tWhere")
            };
        }
    }

    public partial class MqQueryEngine
    {
        /// <summary>
        /// How a list names its columns.
        /// </summary>
        public enum FieldAliasTemplateEnum
        {
            FieldName = 0,
            FieldID = 1,
            Caption = 2
        }
    }

    /// <summary>
    /// A list of a project's records: the query that selects them, the layout of its columns,
    /// the field it is sorted by (0: the record ID) and at most TopN rows (0: all).
    /// </summary>
    public partial class DataListInfo
    {
        public DataListInfo(VNProject project, int queryID, int layoutID, int sortID)
        {
            Project = project;
            Query = queryID == 0 ? null : project.Queries.Get(queryID);
            ListLayout layout = project.ListLayouts.Get(layoutID > 0 ? layoutID : Query?.DefaultLayoutID ?? 0);
            FieldIDs = layout == null ? new int[0] : layout.GetFieldIDs();
            SortFieldID = sortID > 0 ? sortID : Query?.DefaultSortID ?? 0;
            Conditions = Query == null ? new ConditionExpressionCollection { Project = project } : Query.ConditionExpressions.Clone();
        }

        /// <summary>
        /// The conditions of the list: a copy of the query's.
        /// </summary>
        public ConditionExpressionCollection Conditions { get; }

        public VNProject Project { get; }
        public VNQuery Query { get; }
        public int[] FieldIDs { get; }
        public int SortFieldID { get; }
        public MqQueryEngine.FieldAliasTemplateEnum FieldColumnsTemplate { get; set; }
        public int TopN { get; set; }
        public bool AddRecordURL { get; set; }

        /// <summary>
        /// The rows of the list: the record ID first, then the layout's fields, named by the template.
        /// </summary>
        public DataTable GetRows()
        {
            List<Field> fields;
            DataSet ds = Project.DataStore().ExecuteQuery(GetStatement(out fields));
            DataTable rows = ds.Tables[0];
            for (int i = 0; i < fields.Count; i++)
                rows.Columns[i + 1].ColumnName = FieldColumnsTemplate == MqQueryEngine.FieldAliasTemplateEnum.FieldID ? fields[i].ID.ToString()
                    : FieldColumnsTemplate == MqQueryEngine.FieldAliasTemplateEnum.Caption ? fields[i].Caption : fields[i].Name;
            while (TopN > 0 && rows.Rows.Count > TopN)
                rows.Rows.RemoveAt(rows.Rows.Count - 1);
            return rows;
        }
    }

    public partial class DataListInfo
    {
        /// <summary>
        /// The SELECT of the list, its values written in.
        /// </summary>
        public string GetSQL()
        {
            List<Field> fields;
            return GetStatement(out fields).GetSQL();
        }

        private SQLStatementBuilder GetStatement(out List<Field> fields)
        {
            fields = FieldIDs.Select(id => Project.Fields.GetField(id)).Where(f => f != null && f.Name != "nID").ToList();
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.Select(Project.MainTable, new[] { "nID" }.Concat(fields.Select(f => f.Name)).ToArray());
            st.AndToAllWhere(Conditions.ToString());
            Field sort = Project.Fields.GetField(SortFieldID);
            st.Sort(sort == null ? "nID" : sort.Name);
            return st;
        }
    }

    public partial class VNProject
    {
        public ListLayoutCollection ListLayouts
        {
            get { return new ListLayoutCollection(this); }
        }

        private VNQueryCollection _queries;

        public VNQueryCollection Queries
        {
            get { return _queries ?? (_queries = new VNQueryCollection(this)); }
        }
    }

    public partial class DtsRecordCollection
    {
        /// <summary>
        /// The list's rows as a JSON array of objects, one property per column.
        /// </summary>
        public string GetJSON(DataListInfo listInfo)
        {
            DataTable rows = listInfo.GetRows();
            return VNString.JSON_Serialize(rows.Rows.Cast<DataRow>().Select(r => rows.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => r[c] == DBNull.Value ? null : r[c])).ToList());
        }
    }
}
