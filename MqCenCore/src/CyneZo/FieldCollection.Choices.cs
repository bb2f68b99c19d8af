namespace CyneZo
{
    public partial class FieldCollection
    {
        /// <summary>
        /// The ID of the choice of this name in the field's list; -5555 when the field or the
        /// choice is not there.
        /// </summary>
        public int ConvertToChoiceID(MqCenCore.DeclaredDtsField declaredField, string choiceName)
        {
            Field field = GetField(declaredField);
            return field == null || field.ChoiceValues == null ? ChoiceTable.ID_NotFound : field.ChoiceValues.GetID(choiceName);
        }
    }
}
