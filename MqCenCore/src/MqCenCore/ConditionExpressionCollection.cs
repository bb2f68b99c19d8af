using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web.Script.Serialization;

using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// The conditions of a query or list: field conditions joined by AND/OR, or, for a query whose
    /// condition was written as SQL (tWhere only), that SQL (RawWhere). Values may hold the
    /// parameters %1, %2, … that ReplaceParameters fills in.
    /// </summary>
    public class ConditionExpressionCollection : IEnumerable<ConditionExpression>
    {
        private List<ConditionExpression> _items = new List<ConditionExpression>();

        /// <summary>
        /// The project whose fields the conditions name.
        /// </summary>
        internal VNProject Project { get; set; }
        public string RawWhere { get; set; } = "";

        /// <summary>
        /// True: values of choice fields are choice names, written as their IDs.
        /// </summary>
        public bool ValueOfChoiceFieldsByName { get; set; } = true;

        public void Append(ConditionExpression condition)
        {
            _items.Add(condition);
        }

        /// <summary>
        /// True when the conditions are field conditions only, which a user may change.
        /// </summary>
        public bool IsSimple()
        {
            return RawWhere == "";
        }

        public ConditionExpressionCollection Clone()
        {
            return new ConditionExpressionCollection
            {
                Project = Project,
                RawWhere = RawWhere,
                ValueOfChoiceFieldsByName = ValueOfChoiceFieldsByName,
                _items = _items.Select(c => new ConditionExpression { FieldID = c.FieldID, Operator = c.Operator, Value = c.Value, Join = c.Join }).ToList()
            };
        }

        /// <summary>
        /// Puts the values in place of %1, %2, … in the conditions' values.
        /// </summary>
        public void ReplaceParameters(VNProject project, params string[] values)
        {
            Project = Project ?? project;
            foreach (ConditionExpression condition in _items)
                for (int i = values.Length; i >= 1; i--)
                    condition.Value = condition.Value.Replace("%" + i, values[i - 1]);
        }

        /// <summary>
        /// The conditions as a SQL condition on the project's records ("" for none); values are
        /// written as literals.
        /// </summary>
        public override string ToString()
        {
            string where = RawWhere;
            foreach (ConditionExpression condition in _items)
            {
                string text = Render(condition);
                where = where == "" ? text : "(" + where + ") " + (String.Equals(condition.Join, "OR", StringComparison.OrdinalIgnoreCase) ? "OR" : "AND") + " " + text;
            }
            return where;
        }

        private string Render(ConditionExpression condition)
        {
            Field field = Project.Fields.GetField(condition.FieldID);
            if (field == null)
                throw new ArgumentException("Field " + condition.FieldID + " is not a field of project " + Project.Name);
            string value = condition.Value ?? "";
            if (ValueOfChoiceFieldsByName && field.DataType == DataType.SingleChoice && !MqCenUtils.IsNumeric(value) && value != "")
                value = field.ConvertToChoiceIDIfNeeded(value).ToString();
            SQLStatementBuilder st = new SQLStatementBuilder();
            if (String.Equals(condition.Operator, "Like", StringComparison.OrdinalIgnoreCase))
                st.AddLikeCondition(field.Name, value, true);
            else
                st.AddCompareCondition(field.Name, condition.Operator, value);
            return st.Where;
        }

        internal string ToJSON()
        {
            return VNString.JSON_Serialize(_items);
        }

        internal static ConditionExpressionCollection Load(VNProject project, string json, string where)
        {
            ConditionExpressionCollection conditions = new ConditionExpressionCollection { Project = project };
            if (String.IsNullOrEmpty(json))
                conditions.RawWhere = where;
            else
                conditions._items = new JavaScriptSerializer().Deserialize<List<ConditionExpression>>(json);
            return conditions;
        }

        public IEnumerator<ConditionExpression> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// New record IDs of tables that number their rows themselves (nID).
    /// </summary>
    public static class IDGenerator
    {
        /// <summary>
        /// One more than the table's highest nID.
        /// </summary>
        public static int GetNextID(string table, VNDataStore dataStore)
        {
            return dataStore.GetTable(table).GetMax("nID") + 1;
        }
    }

    /// <summary>
    /// A group of users, by ID and name.
    /// </summary>
    public class DeclaredUserGroup
    {
        public DeclaredUserGroup(int id, string name)
        {
            ID = id;
            Name = name;
        }

        public int ID { get; }
        public string Name { get; }
    }

    /// <summary>
    /// Names that stand for users: None is no user (a query owned by none is global).
    /// </summary>
    public static class UserMacros
    {
        public static readonly DeclaredUserGroup None = new DeclaredUserGroup(0, "None");
    }

    public class GroupFeature
    {
        /// <summary>
        /// What a group may do with an object it is given access to.
        /// </summary>
        public enum Features
        {
            AllNonDeletePublic
        }
    }

    /// <summary>
    /// The groups (users' Security_Type) given access to one object of the session
    /// (tblObjectSecurity: nFeature, nObjectID, nSecurityType). An object with no rows is open to
    /// all; one with rows only to those groups.
    /// </summary>
    public class VNSystemObjectSecurity
    {
        public enum Access
        {
            Grant,
            Revoke
        }

        private readonly VNProject _project;
        private readonly MqSecurityManager.SecurityFeature _feature;
        private readonly int _objectID;

        public VNSystemObjectSecurity(VNProject project, MqSecurityManager.SecurityFeature feature, int objectID)
        {
            _project = project;
            _feature = feature;
            _objectID = objectID;
        }

        /// <summary>
        /// Grants or revokes the group's access; a name that is no Security_Type throws.
        /// </summary>
        public void SetAccess(string group, GroupFeature.Features feature, Access access)
        {
            VNProject users = _project.Session.Projects.GetUsersProject();
            int type = users.Fields.GetField(UserAccount.DtsFields.Security_Type).ChoiceValues.GetID(group);
            if (type == ChoiceTable.ID_NotFound)
                throw new ArgumentException(group + " is not a Security_Type");
            VNDataStore defStore = _project.DataStore(VNDataStore.DataStoreType.cenDef);
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.Start_Delete("tblObjectSecurity");
            st.AddEqualCondition("nFeature", (int)_feature);
            st.AddEqualCondition("nObjectID", _objectID);
            st.AddEqualCondition("nSecurityType", type);
            defStore.ExecuteNonQuery(st);
            if (access == Access.Revoke)
                return;
            st = new SQLStatementBuilder();
            st.Start_Insert("tblObjectSecurity");
            st.AddInsertField("nFeature", (int)_feature);
            st.AddInsertField("nObjectID", _objectID);
            st.AddInsertField("nSecurityType", type);
            st.FinishInsert();
            defStore.ExecuteNonQuery(st);
        }
    }
}
