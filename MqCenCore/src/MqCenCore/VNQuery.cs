using System.Collections.Generic;
using System.Data;
using System.Linq;

using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// A saved query's row: its conditions are kept as JSON (tConditions) and as the SQL they
    /// make (tWhere), which the query engine reads.
    /// </summary>
    public partial class VNQuery
    {
        private ConditionExpressionCollection _conditions;

        internal VNProject Project { get; set; }

        public ConditionExpressionCollection ConditionExpressions
        {
            get { return _conditions ?? (_conditions = new ConditionExpressionCollection { Project = Project }); }
            set { _conditions = value; }
        }

        /// <summary>
        /// The groups that may use the query.
        /// </summary>
        public VNSystemObjectSecurity Security
        {
            get { return new VNSystemObjectSecurity(Project, MqSecurityManager.SecurityFeature.Query, ID); }
        }

        /// <summary>
        /// Adds the query as a row of the project's store, with its ID.
        /// </summary>
        public bool AddToDB(VNProject project)
        {
            Project = project;
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.Start_Insert(VNQueryCollection.TABLE);
            st.AddInsertField("nID", ID);
            SetValues(st.AddInsertField, st.AddInsertField);
            st.FinishInsert();
            return project.DataStore().ExecuteNonQuery(st) == 1;
        }

        /// <summary>
        /// Writes the query's name, owner, defaults and conditions to its row.
        /// </summary>
        public void Save()
        {
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.Start_Update(VNQueryCollection.TABLE);
            SetValues(st.AddUpdateSet, st.AddUpdateSet);
            st.AddEqualCondition("nID", ID);
            Project.DataStore().ExecuteNonQuery(st);
        }

        /// <summary>
        /// Adds a copy of the query (with its name, conditions and owner) to the project under
        /// the next free ID, which it returns (0 when it could not be added).
        /// </summary>
        public int Copy(VNProject project)
        {
            VNQuery copy = new VNQuery
            {
                ID = IDGenerator.GetNextID(VNQueryCollection.TABLE, project.DataStore()),
                Name = Name,
                Caption = Caption,
                OwnerID = OwnerID,
                DefaultSortID = DefaultSortID,
                DefaultLayoutID = DefaultLayoutID,
                ConditionExpressions = ConditionExpressions.Clone()
            };
            copy.ConditionExpressions.Project = project;
            return copy.AddToDB(project) ? copy.ID : 0;
        }

        /// <summary>
        /// Deletes the query's row, its links to views and its security rows.
        /// </summary>
        public bool Delete()
        {
            foreach (WebView view in Project.WebViews)
                view.Remove(this);
            VNDataStore defStore = Project.DataStore(VNDataStore.DataStoreType.cenDef);
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.Start_Delete("tblObjectSecurity");
            st.AddEqualCondition("nFeature", (int)MqSecurityManager.SecurityFeature.Query);
            st.AddEqualCondition("nObjectID", ID);
            defStore.ExecuteNonQuery(st);
            st = new SQLStatementBuilder();
            st.Start_Delete(VNQueryCollection.TABLE);
            st.AddEqualCondition("nID", ID);
            return Project.DataStore().ExecuteNonQuery(st) == 1;
        }

        private void SetValues(System.Action<string, string> setText, System.Action<string, int> setInt)
        {
            ConditionExpressions.Project = Project;
            Where = ConditionExpressions.ToString();
            setText("tName", Name ?? "");
            setText("tCaption", Caption ?? "");
            setInt("nOwnerID", OwnerID);
            setInt("nDefaultSortID", DefaultSortID);
            setInt("nDefaultLayoutID", DefaultLayoutID);
            setText("tWhere", Where);
            setText("tConditions", ConditionExpressions.IsSimple() ? ConditionExpressions.ToJSON() : "");
        }
    }

    public partial class VNQueryCollection
    {
        /// <summary>
        /// Forgets the loaded query.
        /// </summary>
        public void Remove(int id)
        {
            _loaded.Remove(id);
        }

        /// <summary>
        /// Forgets all loaded queries, so that they are read again.
        /// </summary>
        public void Reload()
        {
            _loaded.Clear();
        }
    }

    /// <summary>
    /// The queries a view offers (tblWebViewQueries: nViewID, nQueryID, in the definitions store).
    /// </summary>
    public partial class WebView
    {
        public const string QUERIES_TABLE = "tblWebViewQueries";
        private List<VNQuery> _queries;

        /// <summary>
        /// The view's queries; set to null, they are read again on the next get.
        /// </summary>
        public List<VNQuery> Queries
        {
            get
            {
                if (_queries == null)
                {
                    SQLStatementBuilder st = new SQLStatementBuilder();
                    st.Select("nQueryID", QUERIES_TABLE);
                    st.AddEqualCondition("nViewID", ID);
                    st.Sort("nQueryID");
                    _queries = DefStore.ExecuteQuery(st).Tables[0].Rows.Cast<DataRow>()
                        .Select(r => Project.Queries.Get(VNDataRow.GetL(r, "nQueryID"))).Where(q => q != null).ToList();
                }
                return _queries;
            }
            set { _queries = value; }
        }

        /// <summary>
        /// Offers the query in the view.
        /// </summary>
        public void Add(VNQuery query)
        {
            Remove(query);
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.Start_Insert(QUERIES_TABLE);
            st.AddInsertField("nViewID", ID);
            st.AddInsertField("nQueryID", query.ID);
            st.FinishInsert();
            DefStore.ExecuteNonQuery(st);
            _queries = null;
        }

        /// <summary>
        /// Takes the query out of the view.
        /// </summary>
        public void Remove(VNQuery query)
        {
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.Start_Delete(QUERIES_TABLE);
            st.AddEqualCondition("nViewID", ID);
            st.AddEqualCondition("nQueryID", query.ID);
            DefStore.ExecuteNonQuery(st);
            _queries = null;
        }
    }

    public partial class VNProject
    {
        /// <summary>
        /// The project's web views (rows of tblWebViews with its ID).
        /// </summary>
        public List<WebView> WebViews
        {
            get
            {
                SQLStatementBuilder st = new SQLStatementBuilder();
                st.Select("nID", "tblWebViews");
                st.AddEqualCondition("nProjectID", ID);
                st.Sort("nID");
                return DataStore(VNDataStore.DataStoreType.cenDef).ExecuteQuery(st).Tables[0].Rows.Cast<DataRow>()
                    .Select(r => new WebView(this, VNDataRow.GetL(r, "nID"))).ToList();
            }
        }
    }
}
