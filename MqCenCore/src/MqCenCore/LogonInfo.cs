namespace MqCenCore
{
    /// <summary>
    /// A logon to the views: its row in the license store, the user's logon name and its token.
    /// </summary>
    public class LogonInfo
    {
        public int ID { get; set; }
        public string LogonName { get; set; } = "";
        public string Token { get; set; } = "";
    }

    /// <summary>
    /// A user known from outside the program (a token, a sign-in service) and their account values.
    /// </summary>
    public class ExternalLogonInfo
    {
        public string UserName { get; set; } = "";
        public UserAccountBase UserAccount { get; } = new UserAccountBase();
    }
}
