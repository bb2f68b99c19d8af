using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;

using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// A filter that a choice list marked to filter by context (FilterContext) takes from the
    /// caller's query: the choices whose Column equals the value of query key Key.
    /// </summary>
    public class ContextQuery
    {
        public string Key { get; set; } = "";
        public string Column { get; set; } = "";
    }

    /// <summary>
    /// The choice list of a project's field as the views ask for it: its SQL and its values.
    /// </summary>
    public class ChoiceListUtils
    {
        private readonly MqCensusSessionCore _session;
        private readonly int _projectID;
        private readonly int _fieldID;

        public ChoiceListUtils(MqCensusSessionCore session, int projectID, int fieldID)
        {
            _session = session;
            _projectID = projectID;
            _fieldID = fieldID;
        }

        /// <summary>
        /// The SELECT of the table's choices (ID and name columns, its Where, in its order); when
        /// the table filters by context, each context query whose key the query string holds adds
        /// its condition, and queryCount tells how many did.
        /// </summary>
        public static SQLStatement GetSQLForChoiceTable(MqCensusSessionCore session, VNProject project, ChoiceTable table, NameValueCollection qs, List<ContextQuery> contextQueries, out int queryCount)
        {
            queryCount = 0;
            SQLStatementBuilder where = new SQLStatementBuilder();
            where.AndToAllWhere(table.Where);
            if (table.FilterContext)
            {
                foreach (ContextQuery context in contextQueries.Where(c => !String.IsNullOrEmpty(qs[c.Key])))
                {
                    where.AddEqualCondition(context.Column, qs[context.Key]);
                    queryCount++;
                }
            }
            return new SQLStatement
            {
                Select = MqCenUtils.BracketString(table.IDField) + ", " + MqCenUtils.BracketString(table.NameField),
                From = MqCenUtils.BracketString(table.SourceTableName),
                Where = where.Where,
                OrderBy = MqCenUtils.BracketString(table.CustomOrder ? "nChoiceID" : table.NameField)
            };
        }

        /// <summary>
        /// The field's choices as JSON, a list of {ID, Name, …}; "" when the field has no choice
        /// table.
        /// </summary>
        public string GetJsonForChoiceTable(NameValueCollection qs)
        {
            VNProject project = _session.OpenProject(_projectID, false);
            Field field = project.Fields.GetField(_fieldID);
            if (field == null || field.ChoiceTable_DSType == 0)
                return "";
            ChoiceTable table = field.ChoiceValues;
            int queryCount;
            SQLStatement sql = GetSQLForChoiceTable(_session, project, table, qs, new List<ContextQuery>(), out queryCount);
            List<ChoiceValue> choices = new List<ChoiceValue>();
            foreach (DataRow row in table.ChoicesDataStore.ExecuteQuery(sql.GetSQL()).Tables[0].Rows)
                choices.Add(new ChoiceValue { ID = VNDataRow.GetL(row, table.IDField), Name = VNDataRow.Get(row, table.NameField) });
            return VNString.JSON_Serialize(choices);
        }
    }
}
