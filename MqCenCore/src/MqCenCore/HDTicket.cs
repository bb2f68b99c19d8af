namespace MqCenCore
{
    /// <summary>
    /// A help-desk ticket: a record of the help-desk project, made from a request such as an e-mail.
    /// </summary>
    public class HDTicket
    {
        public static class DtsFields
        {
            public static readonly DeclaredDtsField CreatedFromExtEntity = new DeclaredDtsField(2001, "CreatedFromExtEntity");
            public static readonly DeclaredDtsField Subject = new DeclaredDtsField(2002, "Subject");
            public static readonly DeclaredDtsField Description = new DeclaredDtsField(2003, "Description");
            public static readonly DeclaredDtsField Requester_Email = new DeclaredDtsField(2004, "Requester_Email");
            public static readonly DeclaredDtsField Date_Received = new DeclaredDtsField(2005, "Date_Received");
        }
    }
}
