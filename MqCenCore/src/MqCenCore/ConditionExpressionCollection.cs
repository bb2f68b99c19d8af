using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// Conditions on a project's records, ANDed; their values go to the database as parameters.
    /// </summary>
    public class ConditionExpressionCollection
    {
        private readonly List<Tuple<string, object[]>> _conditions = new List<Tuple<string, object[]>>();

        public int Count
        {
            get { return _conditions.Count; }
        }

        public ConditionExpression AndEquals(Field field, object value)
        {
            Add("[" + field.Name + "] = {0}", value);
            return new ConditionExpression { FieldID = field.ID, Value = MqCenUtils.IfNull(value) };
        }

        public void AndGTE(Field field, DateTime value)
        {
            Add("[" + field.Name + "] >= {0}", value);
        }

        public void AndLTE(Field field, DateTime value)
        {
            Add("[" + field.Name + "] <= {0}", value);
        }

        /// <summary>
        /// ANDs a condition written as SQL text (a saved query's), kept in parentheses.
        /// </summary>
        public void AndSQL(string where)
        {
            if (!String.IsNullOrWhiteSpace(where))
                Add("(" + where.Replace("{", "{{").Replace("}", "}}") + ")");
        }

        /// <summary>
        /// ANDs all the other collection's conditions as one parenthesized condition.
        /// </summary>
        public void AppendWithParentheses(ConditionExpressionCollection other)
        {
            if (other.Count == 0)
                return;
            List<object> values = new List<object>();
            List<string> texts = new List<string>();
            foreach (Tuple<string, object[]> c in other._conditions)
            {
                texts.Add(String.Format(c.Item1, c.Item2.Select((v, i) => (object)("{" + (values.Count + i) + "}")).ToArray()));
                values.AddRange(c.Item2);
            }
            Add("(" + String.Join(" AND ", texts) + ")", values.ToArray());
        }

        public ConditionExpressionCollection Clone()
        {
            ConditionExpressionCollection copy = new ConditionExpressionCollection();
            copy._conditions.AddRange(_conditions);
            return copy;
        }

        /// <summary>
        /// The conditions as readable SQL, values written in.
        /// </summary>
        public string Print()
        {
            return ToBuilder().Where;
        }

        /// <summary>
        /// A statement builder with these conditions.
        /// </summary>
        public SQLStatementBuilder ToBuilder()
        {
            SQLStatementBuilder st = new SQLStatementBuilder();
            foreach (Tuple<string, object[]> c in _conditions)
                st.AddCondition(c.Item1, c.Item2);
            return st;
        }

        private void Add(string text, params object[] values)
        {
            _conditions.Add(Tuple.Create(text, values));
        }
    }

    public partial class VNQuery
    {
        private ConditionExpressionCollection _conditions;

        /// <summary>
        /// The query's conditions, made from its Where text until others are set.
        /// </summary>
        public ConditionExpressionCollection ConditionExpressions
        {
            get
            {
                if (_conditions == null)
                {
                    _conditions = new ConditionExpressionCollection();
                    _conditions.AndSQL(Where);
                }
                return _conditions;
            }
            set { _conditions = value; }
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
