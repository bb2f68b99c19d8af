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

    /// <summary>
    /// The values of a user account as they come from outside the program.
    /// </summary>
    public class UserAccountBase
    {
        public string UserName { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string PictureURL { get; set; }
        public string ExternalID { get; set; }
        public int Authentication { get; set; }
        public string[] Groups { get; set; }
    }
}
