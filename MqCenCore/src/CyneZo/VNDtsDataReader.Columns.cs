namespace CyneZo
{
    public partial class VNDtsDataReader
    {
        /// <summary>
        /// The row column that holds the field: the field's name; null for an unknown field.
        /// </summary>
        private string GetRowColumnName(int iFldID)
        {
            Field f = m_oFlds.GetField(iFldID);
            return f == null ? null : f.Name;
        }
    }
}
