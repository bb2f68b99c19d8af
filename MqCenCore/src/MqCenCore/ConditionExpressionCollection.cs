using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;

using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// Conditions on a project's records: field conditions joined by AND/OR, a condition written
    /// as SQL (RawWhere: a saved query's tWhere), and parenthesized groups of other conditions,
    /// all ANDed. Field values go to the database as parameters; they may hold the parameters %1,
    /// %2, … that ReplaceParameters fills in.
    /// </summary>
    public class ConditionExpressionCollection : IEnumerable<ConditionExpression>
    {
        private List<ConditionExpression> _items = new List<ConditionExpression>();
        private List<ConditionExpressionCollection> _groups = new List<ConditionExpressionCollection>();

        /// <summary>
        /// The project whose fields the conditions name.
        /// </summary>
        internal VNProject Project { get; set; }
        public string RawWhere { get; set; } = "";

        /// <summary>
        /// True: values of choice fields are choice names, written as their IDs.
        /// </summary>
        public bool ValueOfChoiceFieldsByName { get; set; } = true;

        public int Count
        {
            get { return _items.Count + _groups.Count + (RawWhere == "" ? 0 : 1); }
        }

        public void Append(ConditionExpression condition)
        {
            _items.Add(condition);
        }

        public ConditionExpression AndEquals(Field field, object value)
        {
            return Add(field, "=", MqCenUtils.IfNull(value));
        }

        public void AndGTE(Field field, DateTime value)
        {
            Add(field, ">=", value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        }

        public void AndLTE(Field field, DateTime value)
        {
            Add(field, "<=", value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        }

        private ConditionExpression Add(Field field, string op, string value)
        {
            ConditionExpression condition = new ConditionExpression { FieldID = field.ID, FieldName = field.Name, Operator = op, Value = value };
            _items.Add(condition);
            return condition;
        }

        /// <summary>
        /// ANDs a condition written as SQL text (a saved query's).
        /// </summary>
        public void AndSQL(string where)
        {
            if (!String.IsNullOrWhiteSpace(where))
                RawWhere = RawWhere == "" ? where : "(" + RawWhere + ") AND (" + where + ")";
        }

        /// <summary>
        /// ANDs all the other collection's conditions as one parenthesized condition.
        /// </summary>
        public void AppendWithParentheses(ConditionExpressionCollection other)
        {
            if (other.Count > 0)
                _groups.Add(other.Clone());
        }

        /// <summary>
        /// True when the conditions are field conditions only, which a user may change.
        /// </summary>
        public bool IsSimple()
        {
            return RawWhere == "" && _groups.Count == 0;
        }

        public ConditionExpressionCollection Clone()
        {
            return new ConditionExpressionCollection
            {
                Project = Project,
                RawWhere = RawWhere,
                ValueOfChoiceFieldsByName = ValueOfChoiceFieldsByName,
                _items = _items.Select(c => new ConditionExpression { FieldID = c.FieldID, FieldName = c.FieldName, Operator = c.Operator, Value = c.Value, Join = c.Join }).ToList(),
                _groups = _groups.Select(g => g.Clone()).ToList()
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
        /// A statement builder with these conditions, their values as parameters.
        /// </summary>
        public SQLStatementBuilder ToBuilder()
        {
            List<object> values = new List<object>();
            string text = Render(values);
            SQLStatementBuilder st = new SQLStatementBuilder();
            if (text != "")
                st.AddCondition(text, values.ToArray());
            return st;
        }

        /// <summary>
        /// The conditions as a SQL condition on the project's records ("" for none), values
        /// written in as literals.
        /// </summary>
        public override string ToString()
        {
            return ToBuilder().Where;
        }

        public string Print()
        {
            return ToString();
        }

        /// <summary>
        /// The conditions as SQL text whose values stand at {n}, n counting on from values.
        /// </summary>
        private string Render(List<object> values)
        {
            string where = RawWhere.Replace("{", "{{").Replace("}", "}}");
            foreach (ConditionExpression condition in _items)
            {
                string text = Render(condition, values);
                where = where == "" ? text : "(" + where + ") " + (String.Equals(condition.Join, "OR", StringComparison.OrdinalIgnoreCase) ? "OR" : "AND") + " " + text;
            }
            foreach (ConditionExpressionCollection group in _groups)
            {
                string text = "(" + group.Render(values) + ")";
                where = where == "" ? text : "(" + where + ") AND " + text;
            }
            return where;
        }

        private string Render(ConditionExpression condition, List<object> values)
        {
            Field field = Project?.Fields.GetField(condition.FieldID);
            if (field == null && condition.FieldName == null)
                throw new ArgumentException("Field " + condition.FieldID + " is not a field of project " + Project?.Name);
            string name = MqCenUtils.BracketString(field?.Name ?? condition.FieldName);
            string value = condition.Value ?? "";
            if (ValueOfChoiceFieldsByName && field != null && field.DataType == DataType.SingleChoice && !MqCenUtils.IsNumeric(value) && value != "")
                value = field.ConvertToChoiceIDIfNeeded(value).ToString();
            string op = condition.Operator;
            if (String.Equals(op, "Like", StringComparison.OrdinalIgnoreCase))
            {
                op = "LIKE";
                value = "%" + value + "%";
            }
            else if (!new[] { "=", "<>", "<", ">", "<=", ">=" }.Contains(op))
                throw new ArgumentException("Not a comparison: " + op);
            values.Add(value);
            return name + " " + op + " {" + (values.Count - 1) + "}";
        }

        /// <summary>
        /// The field conditions as saved: a choice named as a value is kept as its ID, so that lists
        /// which take values as they are (ValueOfChoiceFieldsByName false) read it too.
        /// </summary>
        internal string ToJSON()
        {
            foreach (ConditionExpression condition in _items)
            {
                Field field = Project?.Fields.GetField(condition.FieldID);
                int id = field?.DataType == DataType.SingleChoice ? field.ConvertToChoiceIDIfNeeded(condition.Value) : ChoiceTable.ID_NotFound;
                if (id != ChoiceTable.ID_NotFound)
                    condition.Value = id.ToString();
            }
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

    public partial class DtsRecordCollection
    {
        public List<DtsRecord> GetRecords(ConditionExpressionCollection conditions)
        {
            return GetIDs(conditions).Select(id => new DtsRecord(_project, id)).ToList();
        }

        public int[] GetIDs(ConditionExpressionCollection conditions)
        {
            return GetIDs(conditions.ToBuilder());
        }

        /// <summary>
        /// The IDs of at most top records (lowest IDs first) that meet the conditions.
        /// </summary>
        public int[] GetIDs(ConditionExpressionCollection conditions, int top)
        {
            return GetIDs(conditions).OrderBy(id => id).Take(top).ToArray();
        }

        public int GetCount(ConditionExpressionCollection conditions)
        {
            return GetCount(conditions.ToBuilder());
        }

        /// <summary>
        /// The columns of at most top records that meet the builder's conditions.
        /// </summary>
        public DataTable Get(SQLStatementBuilder conditions, int top, string[] columns)
        {
            conditions.Select(_project.MainTable, columns);
            DataSet ds = _project.DataStore().ExecuteQuery(conditions);
            DataTable table = ds == null ? null : ds.Tables[0];
            if (table != null)
                foreach (DataRow row in table.Rows.Cast<DataRow>().Skip(top).ToList())
                    table.Rows.Remove(row);
            return table;
        }

        /// <summary>
        /// True when a record has the value in the field; found is that record.
        /// </summary>
        public bool Exists(Field field, string value, ref DtsRecord found)
        {
            found = GetRecordWithAnyKey(value, field.ID);
            return found != null;
        }

        public DtsRecord GetRecordWithExternalID(string externalID)
        {
            return GetRecordWithAnyKey(externalID, Asset.DtsFields.ExternalID.ID);
        }
    }

    public partial class DtsRecord
    {
        /// <summary>
        /// True when this record meets the query's conditions.
        /// </summary>
        public bool InQuery(VNQuery query)
        {
            SQLStatementBuilder st = query.ConditionExpressions.ToBuilder();
            st.AddEqualCondition("nID", ID);
            return Project.Records.GetCount(st) > 0;
        }
    }

    /// <summary>
    /// The records of a project that meet conditions, read one at a time.
    /// </summary>
    public class DtsRecordEnumerator : IEnumerable<DtsRecord>
    {
        private readonly VNProject _project;
        private readonly ConditionExpressionCollection _conditions;

        public DtsRecordEnumerator(VNProject project, ConditionExpressionCollection conditions)
        {
            _project = project;
            _conditions = conditions;
        }

        public IEnumerator<DtsRecord> GetEnumerator()
        {
            foreach (int id in _project.Records.GetIDs(_conditions))
                yield return _project.Records.GetRecord(id);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
