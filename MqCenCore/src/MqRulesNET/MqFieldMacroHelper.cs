using System;

using CyneZo;
using MqCenCore;
using MqUtilsNET;

namespace MqRulesNET
{
    /// <summary>
    /// Resolves field macros of a project: "[Name]", "%Name%" or a bare field name or ID. For a
    /// record (recordID &gt; 0) a macro gives the record's value of the field; for none (0) it gives
    /// the field's ID. An unknown field gives "".
    /// </summary>
    public class MqFieldMacroHelper
    {
        private readonly VNProject _project;
        private readonly int _recordID;

        public MqFieldMacroHelper(VNProject project, int recordID)
        {
            _project = project;
            _recordID = recordID;
        }

        public string ResolveMacro(string macro)
        {
            string name = (macro ?? "").Trim().Trim('[', ']', '%').Trim();
            if (name == "")
                return "";
            int id;
            Field field = int.TryParse(name, out id) ? _project.Fields.GetField(id) : _project.Fields.GetField(name, true);
            if (field == null)
                return "";
            if (_recordID <= 0)
                return field.ID.ToString();
            return MqCenUtils.IfNull(new DtsRecord(_project, _recordID).GetFieldValue(field.ID));
        }
    }
}
