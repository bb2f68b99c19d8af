namespace MqCenCore
{
    /// <summary>
    /// A user of the program's console.
    /// </summary>
    public class ConsoleUser
    {
        /// <summary>
        /// The values of the users' Security_Type field that the code compares with.
        /// </summary>
        public enum UserSecurityType
        {
            Organization = 2
        }
    }
}
