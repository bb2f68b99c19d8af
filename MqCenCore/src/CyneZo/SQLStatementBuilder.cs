/*
 * Holds queries in two forms and renders them as SQL Server text. SQLStatement keeps a query as
 * four text parts and joins them. SQLStatementBuilder gathers a statement step by step: a Select
 * or Start_ call sets the kind and table, conditions and field values pile up in order, and Build
 * renders the result. Each value waits in a Part behind a {0} placeholder, and Render fills it
 * either with a literal or with an @pN name added to a caller's list. Starting calls do not clear
 * earlier conditions or fields, so they carry into the next statement on the same builder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

using MqUtilsNET;

namespace CyneZo
{
    public enum OrderDirection
    {
        Ascending,
        Descending
    }

    /// <summary>
    /// A query held as its parts, as query rules and choice lists store it.
    /// </summary>
    public class SQLStatement
    {
        public string Select { get; set; } = "*";
        public string From { get; set; } = "";
        public string Where { get; set; } = "";
        public string OrderBy { get; set; } = "";

        /// <summary>
        /// The WHERE and ORDER BY clauses are added only when their text is not blank, so Select
        /// "*" and From "T" give "SELECT * FROM T".
        /// </summary>
        public string GetSQL()
        {
            string sql = "SELECT " + Select + " FROM " + From;
            if (!String.IsNullOrWhiteSpace(Where))
                sql += " WHERE " + Where;
            if (!String.IsNullOrWhiteSpace(OrderBy))
                sql += " ORDER BY " + OrderBy;
            return sql;
        }

        public override string ToString()
        {
            return GetSQL();
        }
    }

    /// <summary>
    /// Builds one SELECT, INSERT, UPDATE or DELETE statement in SQL Server's dialect. Values are
    /// kept apart from the text: the data store runs the statement with them as parameters, while
    /// GetSQL, Where and ToString write them in as literals.
    /// </summary>
    public class SQLStatementBuilder
    {
        /// <summary>
        /// Build picks the statement's form by this kind. For an insert, it also decides whether
        /// conditions are used at all.
        /// </summary>
        private enum Kind { Select, Insert, Update, Delete }

        /// <summary>
        /// A piece of SQL whose values stand at {0}, {1}, ...
        /// </summary>
        private class Part
        {
            /// <summary>
            /// A composite format string: literal braces in it must be doubled, which AndToAllWhere
            /// does.
            /// </summary>
            public string Text;
            public object[] Values;
            public Part(string text, params object[] values) { Text = text; Values = values; }
        }

        private Kind _kind = Kind.Select;
        private string _table = "";
        private string _selectList = "*";
        /// <summary>
        /// 0 means no TOP clause.
        /// </summary>
        private int _top = 0;
        /// <summary>
        /// Holds its leading space, so Build can append it directly. Every StartSelect resets it.
        /// </summary>
        private string _groupBy = "";
        private readonly List<Part> _where = new List<Part>();
        private readonly List<string> _order = new List<string>();
        /// <summary>
        /// A list rather than a dictionary, so fields keep the order they were added in. An
        /// insert's column list and value list come from the same walk, so they line up.
        /// </summary>
        private readonly List<KeyValuePair<string, Part>> _fields = new List<KeyValuePair<string, Part>>();

        #region Select

        public void SelectAll(string table)
        {
            SelectAll(table, 0);
        }

        public void SelectAll(string table, int top)
        {
            StartSelect(table, "*", top);
        }

        public void Select(string field, string table)
        {
            Select(field, table, 0);
        }

        public void Select(string field, string table, int top)
        {
            // Name brackets only plain names, so a select list such as "COUNT(*)" is used as
            // written.
            StartSelect(table, Name(field), top);
        }

        public void Select(string table, string[] fields)
        {
            StartSelect(table, String.Join(", ", fields.Select(Name)), 0);
        }

        /// <summary>
        /// The values of the fields that occur in more than one row.
        /// </summary>
        public void SelectDuplicates(string table, string[] fields)
        {
            Select(table, fields);
            // This must come after Select, because StartSelect clears _groupBy. It reuses the
            // bracketed list, so fields A and B give "SELECT [A], [B] FROM [T] GROUP BY [A], [B]
            // HAVING COUNT(*) > 1".
            _groupBy = " GROUP BY " + _selectList + " HAVING COUNT(*) > 1";
        }

        private void StartSelect(string table, string selectList, int top)
        {
            _kind = Kind.Select;
            _table = table;
            _selectList = selectList;
            _top = top;
            _groupBy = "";
        }

        #endregion

        #region Where

        public void AddEqualCondition(string field, string value)
        {
            AddCondition(Name(field) + " = {0}", value);
        }

        public void AddEqualCondition(string field, int value)
        {
            AddCondition(Name(field) + " = {0}", value);
        }

        /// <summary>
        /// field op value for the comparisons =, &lt;&gt;, &lt;, &gt;, &lt;= and &gt;=; another operator throws.
        /// </summary>
        public void AddCompareCondition(string field, string op, string value)
        {
            // The operator must match exactly, so " = " with spaces throws as well.
            if (Array.IndexOf(new[] { "=", "<>", "<", ">", "<=", ">=" }, op) < 0)
                throw new ArgumentException("Not a comparison: " + op);
            AddCondition(Name(field) + " " + op + " {0}", value);
        }

        public void AddLTCondition(string field, int value)
        {
            AddCondition(Name(field) + " < {0}", value);
        }

        public void AddGTCondition(string field, int value)
        {
            AddCondition(Name(field) + " > {0}", value);
        }

        /// <summary>
        /// With bContains the pattern is wrapped in %, so it matches anywhere in the value.
        /// </summary>
        public void AddLikeCondition(string field, string pattern, bool bContains)
        {
            AddCondition(Name(field) + " LIKE {0}", bContains ? "%" + pattern + "%" : pattern);
        }

        public void AddNotLikeCondition(string field, string pattern, bool bContains)
        {
            AddCondition(Name(field) + " NOT LIKE {0}", bContains ? "%" + pattern + "%" : pattern);
        }

        public void AddCondition_IsNull(string field)
        {
            // Has no value, so the Part's Values array is empty and Render only formats the text.
            AddCondition(Name(field) + " IS NULL");
        }

        public void AddCondition_IsNotNull(string field)
        {
            AddCondition(Name(field) + " IS NOT NULL");
        }

        /// <summary>
        /// ANDs a whole condition written as SQL text; it is kept in parentheses.
        /// </summary>
        public void AndToAllWhere(string where)
        {
            // Render runs the text through String.Format, and an unpaired brace would throw
            // FormatException. Doubling keeps braces as written: "x = '{a}'" is stored as "(x =
            // '{{a}}')" and renders back as "(x = '{a}')".
            if (!String.IsNullOrWhiteSpace(where))
                AddCondition("(" + where.Replace("{", "{{").Replace("}", "}}") + ")");
        }

        internal void AddCondition(string text, params object[] values)
        {
            _where.Add(new Part(text, values));
        }

        /// <summary>
        /// The conditions ANDed, with values as literals, without the WHERE keyword.
        /// </summary>
        public string Where
        {
            // Rendered with no parameter list, so values appear as literals. Conditions are joined
            // with AND in the order they were added.
            get { return String.Join(" AND ", _where.Select(p => Render(p, null))); }
        }

        public string WhereCondition
        {
            get { return Where; }
        }

        #endregion

        #region Order

        public void Sort(string field)
        {
            Sort(field, OrderDirection.Ascending);
        }

        public void Sort(string field, OrderDirection direction)
        {
            // Ordering is appended in call order, and Build uses it only for selects.
            _order.Add(Name(field) + (direction == OrderDirection.Descending ? " DESC" : " ASC"));
        }

        public void OrderBy(string field, OrderDirection direction)
        {
            Sort(field, direction);
        }

        #endregion

        #region Insert, update, delete

        public void Start_Insert(string table)
        {
            _kind = Kind.Insert;
            _table = table;
        }

        public void AddInsertField(string field, string value) { AddField(field, value); }
        public void AddInsertField(string field, int value) { AddField(field, value); }
        public void AddInsertField(string field, bool value) { AddField(field, value); }
        public void AddInsertField(string field, DateTime value) { AddField(field, value); }

        public void FinishInsert()
        {
        }

        public void Start_Update(string table)
        {
            _kind = Kind.Update;
            _table = table;
        }

        public void AddUpdateSet(string field, string value) { AddField(field, value); }
        public void AddUpdateSet(string field, int value) { AddField(field, value); }
        public void AddUpdateSet(string field, bool value) { AddField(field, value); }
        public void AddUpdateSet(string field, DateTime value) { AddField(field, value); }

        public void AddUpdateSetToNull(string field)
        {
            // A Part with no values renders as the word NULL, never as a parameter.
            _fields.Add(new KeyValuePair<string, Part>(field, new Part("NULL")));
        }

        public void Start_Delete(string table)
        {
            _kind = Kind.Delete;
            _table = table;
        }

        internal void AddField(string field, object value)
        {
            _fields.Add(new KeyValuePair<string, Part>(field, new Part("{0}", value)));
        }

        #endregion

        #region Output

        /// <summary>
        /// The statement with its values written in as literals.
        /// </summary>
        public string GetSQL()
        {
            return Build(null);
        }

        /// <summary>
        /// The statement with @p0, @p1, ... for its values, which are added to parameters.
        /// </summary>
        public string GetSQL(List<KeyValuePair<string, object>> parameters)
        {
            // Names are numbered from the list's current count. A list that already holds two
            // entries gets @p2 next, so one list can serve several statements without clashes.
            return Build(parameters);
        }

        public override string ToString()
        {
            return GetSQL();
        }

        private string Build(List<KeyValuePair<string, object>> parameters)
        {
            StringBuilder sql = new StringBuilder();
            switch (_kind)
            {
                case Kind.Select:
                    sql.Append("SELECT ");
                    if (_top > 0)
                        sql.Append("TOP " + _top + " ");
                    sql.Append(_selectList + " FROM " + Name(_table));
                    break;
                case Kind.Insert:
                    // Returns before the WHERE step, so any conditions added to an insert are left
                    // out.
                    sql.Append("INSERT INTO " + Name(_table) + " (" + String.Join(", ", _fields.Select(f => Name(f.Key))) + ") VALUES (" +
                        String.Join(", ", _fields.Select(f => Render(f.Value, parameters))) + ")");
                    return sql.ToString();
                case Kind.Update:
                    sql.Append("UPDATE " + Name(_table) + " SET " +
                        String.Join(", ", _fields.Select(f => Name(f.Key) + " = " + Render(f.Value, parameters))));
                    break;
                case Kind.Delete:
                    sql.Append("DELETE FROM " + Name(_table));
                    break;
            }
            // For an update, the SET values are rendered first and take the lower numbers: setting
            // tName where nID matches gives "UPDATE [T] SET [tName] = @p0 WHERE [nID] = @p1".
            if (_where.Count > 0)
                sql.Append(" WHERE " + String.Join(" AND ", _where.Select(p => Render(p, parameters))));
            // GROUP BY comes before ORDER BY, as SQL requires. Updates and deletes ignore both.
            if (_kind == Kind.Select)
            {
                sql.Append(_groupBy);
                if (_order.Count > 0)
                    sql.Append(" ORDER BY " + String.Join(", ", _order));
            }
            return sql.ToString();
        }

        private static string Render(Part part, List<KeyValuePair<string, object>> parameters)
        {
            object[] args = new object[part.Values.Length];
            for (int i = 0; i < args.Length; i++)
            {
                if (parameters == null)
                    args[i] = Literal(part.Values[i]);
                else
                {
                    // Each value gets its own name from the list's growing count, so repeated
                    // values still get distinct parameters.
                    string name = "@p" + parameters.Count;
                    parameters.Add(new KeyValuePair<string, object>(name, part.Values[i]));
                    args[i] = name;
                }
            }
            // Each placeholder {i} is replaced by a literal or a parameter name, so Text's
            // placeholders must match the number of values.
            return String.Format(CultureInfo.InvariantCulture, part.Text, args);
        }

        private static string Literal(object value)
        {
            // A null value becomes the NULL keyword. An equality condition on null therefore
            // renders "= NULL"; AddCondition_IsNull gives the IS NULL test instead.
            if (value == null)
                return "NULL";
            if (value is string)
                return VNString.SurroundSingleQuote((string)value);
            // Booleans are written as 1 and 0, as SQL Server's bit columns take them.
            if (value is bool)
                return (bool)value ? "1" : "0";
            // Dates are written to whole seconds in the fixed form yyyy-MM-dd HH:mm:ss; fractions
            // of a second are dropped.
            if (value is DateTime)
                return "'" + ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'";
            // Numbers use the invariant culture, so a decimal value is written with a point
            // whatever the machine's locale.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A plain name goes in brackets; a qualified or already quoted name is left as written.
        /// </summary>
        private static string Name(string name)
        {
            // \w covers letters, digits and underscore. "dbo.T", "[T]" and "COUNT(*)" therefore
            // pass through unchanged, while "tName" becomes "[tName]".
            return Regex.IsMatch(name ?? "", @"^\w+$") ? MqCenUtils.BracketString(name) : name;
        }

        #endregion
    }
}
