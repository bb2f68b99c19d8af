namespace MqCenCore
{
    /// <summary>
    /// A record that can be written: DtsRecord is one.
    /// </summary>
    public interface Record
    {
        bool Update(FieldValueCollection values, bool notify);
    }

    public partial class DtsRecord : Record
    {
    }
}
