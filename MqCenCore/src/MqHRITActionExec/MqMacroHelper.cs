using System.Text.RegularExpressions;

using MqCenCore;
using MqUtilsNET;

namespace MqHRITActionExec
{
    /// <summary>
    /// Fills an action's text (a command line, a ticket's description) with the values of its
    /// employee: each %FieldName% of the users project becomes that field's value.
    /// </summary>
    public class MqMacroHelper
    {
        private static readonly Regex Macro = new Regex(@"%(\w+)%");

        /// <summary>
        /// The text with the employee's values; a name that is no users field stays as it is.
        /// </summary>
        public string Resolve(string text, MqCensusSessionCore session, int employeeID)
        {
            if (string.IsNullOrEmpty(text) || employeeID <= 0)
                return text;
            VNProject users = session.Projects.GetUsersProject();
            DtsRecord employee = users.Records.GetRecord(employeeID);
            if (employee == null)
                return text;
            return Macro.Replace(text, m =>
            {
                CyneZo.Field field = users.Fields.GetField(m.Groups[1].Value, true);
                return field == null ? m.Value : MqCenUtils.IfNull(employee.GetFieldValue(field.ID));
            });
        }
    }
}
