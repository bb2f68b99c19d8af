/*
 * Names the user categories and the users-project fields through which UserAccount, its
 * collections, UsersSetup, RolesMgr and UserGroup read, write and look up records. Each field is a
 * DeclaredDtsField pairing a number with its column name, and is passed to record reads, updates
 * and SQL conditions.
 */
namespace MqCenCore
{
    /// <summary>
    /// A person or an organization: a record of the users project.
    /// </summary>
    public partial class UserAccount
    {
        /// <summary>
        /// Values of the Category field. UserGroup.GetFromCategory parses a name or number
        /// case-insensitively after turning spaces into underscores, so "teacher staff" or "5" both
        /// become Teacher_Staff and give the Teachers group.
        /// </summary>
        public enum CategoryEnum
        {
            Base = 1,
            Student = 2,
            Staff = 3,
            Teacher = 4,
            /// <summary>
            /// The underscore lets a name written with a space, such as "Teacher Staff", parse to
            /// this member.
            /// </summary>
            Teacher_Staff = 5,
            Administrator = 6,
            /// <summary>
            /// OrganizationCollection.Create writes this value and its lookups add Category = 7 as
            /// a condition, so a record counts as an organization only by this value.
            /// </summary>
            Organization = 7
        }

        public static class DtsFields
        {
            /// <summary>
            /// Abbreviation, Network_Domain and Security_Type are the columns
            /// UsersSetup.Setup_Fields adds to the users table.
            /// </summary>
            public static readonly DeclaredDtsField Abbreviation = new DeclaredDtsField(8001, "Abbreviation");
            public static readonly DeclaredDtsField Authentication = new DeclaredDtsField(8002, "Authentication");
            /// <summary>
            /// Terminate sets this to 0 together with Status Terminated.
            /// </summary>
            public static readonly DeclaredDtsField Can_Log_In = new DeclaredDtsField(8003, "Can_Log_In");
            public static readonly DeclaredDtsField Category = new DeclaredDtsField(8004, "Category");
            public static readonly DeclaredDtsField City = new DeclaredDtsField(8005, "City");
            public static readonly DeclaredDtsField Comments = new DeclaredDtsField(8006, "Comments");
            public static readonly DeclaredDtsField Country = new DeclaredDtsField(8007, "Country");
            /// <summary>
            /// Department and JobTitle carry the choice lists RolesMgr reads and extends for
            /// Role.Type Departments and UserTitles.
            /// </summary>
            public static readonly DeclaredDtsField Department = new DeclaredDtsField(8008, "Department");
            public static readonly DeclaredDtsField DisplayPic = new DeclaredDtsField(8009, "DisplayPic");
            public static readonly DeclaredDtsField Email_1 = new DeclaredDtsField(8010, "Email_1");
            public static readonly DeclaredDtsField EmployeeID = new DeclaredDtsField(8011, "EmployeeID");
            public static readonly DeclaredDtsField ExternalID = new DeclaredDtsField(8012, "ExternalID");
            public static readonly DeclaredDtsField ExternalID_Excel = new DeclaredDtsField(8013, "ExternalID_Excel");
            public static readonly DeclaredDtsField ExternalID_PowerSchool = new DeclaredDtsField(8014, "ExternalID_PowerSchool");
            public static readonly DeclaredDtsField First_Name = new DeclaredDtsField(8015, "First_Name");
            /// <summary>
            /// The display name of a person, and the value OrganizationCollection.Get(name) matches
            /// for organizations.
            /// </summary>
            public static readonly DeclaredDtsField Full_Name = new DeclaredDtsField(8016, "Full_Name");
            public static readonly DeclaredDtsField Grade_Level = new DeclaredDtsField(8017, "Grade_Level");
            /// <summary>
            /// Group names joined by ';'; GetGroups splits them, dropping empty entries, and
            /// SyncGroupsWithList rewrites them without case-insensitive duplicates.
            /// </summary>
            public static readonly DeclaredDtsField Groups = new DeclaredDtsField(8018, "Groups");
            public static readonly DeclaredDtsField Homeroom_Teacher = new DeclaredDtsField(8019, "Homeroom_Teacher");
            /// <summary>
            /// The record key; its column is nID.
            /// </summary>
            public static readonly DeclaredDtsField ID = new DeclaredDtsField(8020, "nID");
            public static readonly DeclaredDtsField JobTitle = new DeclaredDtsField(8021, "JobTitle");
            public static readonly DeclaredDtsField LastLogonTime = new DeclaredDtsField(8022, "LastLogonTime");
            public static readonly DeclaredDtsField Last_Imported_Date = new DeclaredDtsField(8023, "Last_Imported_Date");
            public static readonly DeclaredDtsField Last_Imported_Time = new DeclaredDtsField(8024, "Last_Imported_Time");
            public static readonly DeclaredDtsField Last_Name = new DeclaredDtsField(8025, "Last_Name");
            /// <summary>
            /// CreateUser writes LocationID here only when it is above 0.
            /// </summary>
            public static readonly DeclaredDtsField Location = new DeclaredDtsField(8026, "Location");
            public static readonly DeclaredDtsField Lunch_ID = new DeclaredDtsField(8027, "Lunch_ID");
            public static readonly DeclaredDtsField Network_Domain = new DeclaredDtsField(8028, "Network_Domain");
            public static readonly DeclaredDtsField NumberOfRepairs = new DeclaredDtsField(8029, "NumberOfRepairs");
            public static readonly DeclaredDtsField Organization = new DeclaredDtsField(8030, "Organization");
            public static readonly DeclaredDtsField Organizational_Unit = new DeclaredDtsField(8031, "Organizational_Unit");
            public static readonly DeclaredDtsField Phone_1 = new DeclaredDtsField(8032, "Phone_1");
            public static readonly DeclaredDtsField Phone_2 = new DeclaredDtsField(8033, "Phone_2");
            public static readonly DeclaredDtsField Phone_3 = new DeclaredDtsField(8034, "Phone_3");
            public static readonly DeclaredDtsField PostalCode = new DeclaredDtsField(8035, "PostalCode");
            public static readonly DeclaredDtsField Security_Type = new DeclaredDtsField(8036, "Security_Type");
            public static readonly DeclaredDtsField StateProv = new DeclaredDtsField(8037, "StateProv");
            public static readonly DeclaredDtsField Status = new DeclaredDtsField(8038, "Status");
            public static readonly DeclaredDtsField StreetAddress_1 = new DeclaredDtsField(8039, "StreetAddress_1");
            public static readonly DeclaredDtsField Supervisor = new DeclaredDtsField(8040, "Supervisor");
            /// <summary>
            /// FirstWithAnyKey tries this after ExternalID and before Email_1, returning the first
            /// account found.
            /// </summary>
            public static readonly DeclaredDtsField UserName = new DeclaredDtsField(8041, "UserName");
        }
    }
}
