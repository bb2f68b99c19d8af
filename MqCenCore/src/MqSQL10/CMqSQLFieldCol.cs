namespace MqSQL10
{
    /// <summary>
    /// The SQL field collection of the COM query library; held by VNDtsDataReader only.
    /// </summary>
    public class CMqSQLFieldCol
    {
    }
}
