using System;
using System.Collections.Generic;
using System.Linq;

using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// A person or organization to add to the users project: the key values and the other field
    /// values to write (AdditionalData).
    /// </summary>
    public class UserAccountBase
    {
        public string Name { get; set; } = "";
        public string UserName { get; set; } = "";
        public string FirstName { get; set; } = "";
        public string LastName { get; set; } = "";
        public string Email { get; set; } = "";
        public string ExternalID { get; set; } = "";
        public string ExternalID_Excel { get; set; } = "";
        public string ExternalID_PowerSchool { get; set; } = "";
        public string[] Groups { get; set; } = new string[0];
        public string PictureURL { get; set; }
        public int Authentication { get; set; }
        public int LocationID { get; set; }
        public FieldValueCollection AdditionalData { get; set; }
    }

    public partial class UserAccount
    {
        /// <summary>
        /// Levels of the location tree a user's location is named at.
        /// </summary>
        public enum LocationLevelType
        {
            Country = 1,
            StateProvinceRegion = 2,
            City = 3,
            District = 4,
            School = 5
        }

        public UserAccount(MqCensusSessionCore session, int id)
        {
            _session = session;
            ID = id;
            DtsRecUser = new DtsRecord(session.Projects.GetUsersProject(), id);
        }

        public int ID { get; }
        public DtsRecord DtsRecUser { get; }

        public string ExternalID { get { return DtsRecUser.GetFieldValueS(DtsFields.ExternalID); } }
        public string ExternalIDExcel { get { return DtsRecUser.GetFieldValueS(DtsFields.ExternalID_Excel); } }
        public string ExternalIDPowerSchool { get { return DtsRecUser.GetFieldValueS(DtsFields.ExternalID_PowerSchool); } }
        public string Name { get { return DtsRecUser.GetFieldValueS(DtsFields.Full_Name); } }

        /// <summary>
        /// The names of the user's groups (the Groups field, names separated by ';').
        /// </summary>
        public List<string> GetGroups()
        {
            return DtsRecUser.GetFieldValueS(DtsFields.Groups).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>
        /// Adds the user to the groups not already among its groups.
        /// </summary>
        public void AddToGroups(string[] groups)
        {
            List<string> current = GetGroups();
            SyncGroupsWithList(current.Concat((groups ?? new string[0]).Where(g => !String.IsNullOrEmpty(g) && !current.Contains(g, StringComparer.OrdinalIgnoreCase))).ToList());
        }

        /// <summary>
        /// Makes the user's groups exactly these.
        /// </summary>
        public void SyncGroupsWithList(List<string> groups)
        {
            DtsRecUser.UpdateField(DtsFields.Groups, String.Join(";", groups.Distinct(StringComparer.OrdinalIgnoreCase)));
        }
    }

    /// <summary>
    /// The session's user accounts: lookups by key fields of the users project.
    /// </summary>
    public class UserAccountCollection
    {
        private readonly MqCensusSessionCore _session;

        public UserAccountCollection(MqCensusSessionCore session)
        {
            _session = session;
            AccountManager = new UserAccountManager(session);
        }

        public UserAccountManager AccountManager { get; }

        public UserAccount Get(int id)
        {
            return _session.Projects.GetUsersProject().Records.GetRecord(id) == null ? null : new UserAccount(_session, id);
        }

        public UserAccount FirstWithExternalID(string value) { return FirstWith(UserAccount.DtsFields.ExternalID, value); }
        public UserAccount FirstWithExternalID_Excel(string value) { return FirstWith(UserAccount.DtsFields.ExternalID_Excel, value); }
        public UserAccount FirstWithExternalID_PowerSchool(string value) { return FirstWith(UserAccount.DtsFields.ExternalID_PowerSchool, value); }
        public UserAccount FirstWithEmail(string value) { return FirstWith(UserAccount.DtsFields.Email_1, value); }
        public UserAccount FirstWithLogonName(string value) { return FirstWith(UserAccount.DtsFields.UserName, value); }

        /// <summary>
        /// The user whose external ID, logon name or e-mail is the value.
        /// </summary>
        public UserAccount FirstWithAnyKey(string value)
        {
            return FirstWithExternalID(value) ?? FirstWithLogonName(value) ?? FirstWithEmail(value);
        }

        /// <summary>
        /// A user of the organization whose e-mail has the logon's name in any domain.
        /// </summary>
        public UserAccount FirstWithAnyLogonInOrganization(string logon, int organizationID)
        {
            string name = logon.Split('@')[0];
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.AddLikeCondition(UserAccount.DtsFields.Email_1, name + "@%", false);
            st.AddEqualCondition(UserAccount.DtsFields.Organization, organizationID);
            return First(st);
        }

        /// <summary>
        /// The first user whose three columns have these values.
        /// </summary>
        public UserAccount FindFirst(string field1, string value1, string field2, int value2, string field3, int value3)
        {
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.AddEqualCondition(field1, value1);
            st.AddEqualCondition(field2, value2);
            st.AddEqualCondition(field3, value3);
            return First(st);
        }

        private UserAccount FirstWith(DeclaredDtsField field, string value)
        {
            if (String.IsNullOrEmpty(value))
                return null;
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.AddEqualCondition(field, value);
            return First(st);
        }

        private UserAccount First(SQLStatementBuilder st)
        {
            int id = _session.Projects.GetUsersProject().Records.GetFirstID(st);
            return id == ChoiceTable.ID_NotFound ? null : new UserAccount(_session, id);
        }
    }

    /// <summary>
    /// Adds and updates user accounts.
    /// </summary>
    public class UserAccountManager
    {
        private readonly MqCensusSessionCore _session;

        internal UserAccountManager(MqCensusSessionCore session)
        {
            _session = session;
        }

        public bool UpdateUser(UserAccount user, FieldValueCollection values, out UpdatableDtsRecord.UpdateResults result)
        {
            return user.DtsRecUser.Update(values, new UpdatableDtsRecord.UpdateParams(), out result);
        }

        /// <summary>
        /// Adds the account with its key values, groups and other values; null when it could not
        /// be added (the reason is in result).
        /// </summary>
        public UserAccount CreateUser(UserAccountBase user, out UpdatableDtsRecord.UpdateResults result)
        {
            result = new UpdatableDtsRecord.UpdateResults();
            VNProject users = _session.Projects.GetUsersProject();
            FieldValueCollection values = users.FieldValuesToSave();
            if (user.AdditionalData != null)
                values.Add(user.AdditionalData.List);
            AddIfSet(values, UserAccount.DtsFields.UserName, user.UserName);
            AddIfSet(values, UserAccount.DtsFields.Full_Name, user.Name);
            AddIfSet(values, UserAccount.DtsFields.First_Name, user.FirstName);
            AddIfSet(values, UserAccount.DtsFields.Last_Name, user.LastName);
            AddIfSet(values, UserAccount.DtsFields.Email_1, user.Email);
            AddIfSet(values, UserAccount.DtsFields.ExternalID, user.ExternalID);
            AddIfSet(values, UserAccount.DtsFields.ExternalID_Excel, user.ExternalID_Excel);
            AddIfSet(values, UserAccount.DtsFields.ExternalID_PowerSchool, user.ExternalID_PowerSchool);
            if (user.LocationID > 0)
                values.Add(UserAccount.DtsFields.Location, user.LocationID);
            if (user.Groups != null && user.Groups.Length > 0)
                values.Add(UserAccount.DtsFields.Groups, String.Join(";", user.Groups));
            int id = users.Records.Create(values);
            if (id <= 0)
            {
                result.Message = "The account could not be added to " + users.Name;
                return null;
            }
            result.Message = "Added record " + id;
            return new UserAccount(_session, id);
        }

        private static void AddIfSet(FieldValueCollection values, DeclaredDtsField field, string value)
        {
            if (!String.IsNullOrEmpty(value) && values.Get(field) == null)
                values.Add(field, value);
        }
    }

    /// <summary>
    /// An organization: a record of the users project whose Category is Organization.
    /// </summary>
    public partial class OrganizationAccount
    {
        public OrganizationAccount(MqCensusSessionCore session, int id)
        {
            ID = id;
            DtsRec = new DtsRecord(session.Projects.GetUsersProject(), id);
        }

        public int ID { get; }
        public DtsRecord DtsRec { get; }

        public string Name
        {
            get { return DtsRec.GetFieldValueS(UserAccount.DtsFields.Full_Name); }
        }
    }

    /// <summary>
    /// The organizations of the users project.
    /// </summary>
    public partial class OrganizationCollection
    {
        private readonly MqCensusSessionCore _session;

        public OrganizationCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        public bool Exists(string name)
        {
            return Get(name) != null;
        }

        public OrganizationAccount Get(int id)
        {
            return id > 0 ? new OrganizationAccount(_session, id) : null;
        }

        /// <summary>
        /// The organization of this name, or null.
        /// </summary>
        public OrganizationAccount Get(string name)
        {
            return First(UserAccount.DtsFields.Full_Name, name);
        }

        public OrganizationAccount FindWithExternalID_Powerschool(string externalID)
        {
            return First(UserAccount.DtsFields.ExternalID_PowerSchool, externalID);
        }

        /// <summary>
        /// Adds the organization and returns its record ID (-1 when it could not be added).
        /// </summary>
        public int Create(UserAccountBase org)
        {
            VNProject users = _session.Projects.GetUsersProject();
            FieldValueCollection values = users.FieldValuesToSave();
            if (org.AdditionalData != null)
                values.Add(org.AdditionalData.List);
            values.Add(UserAccount.DtsFields.Full_Name, org.Name);
            values.Add(UserAccount.DtsFields.Category, (int)UserAccount.CategoryEnum.Organization);
            if (!String.IsNullOrEmpty(org.ExternalID))
                values.Add(UserAccount.DtsFields.ExternalID, org.ExternalID);
            if (!String.IsNullOrEmpty(org.ExternalID_PowerSchool))
                values.Add(UserAccount.DtsFields.ExternalID_PowerSchool, org.ExternalID_PowerSchool);
            if (!String.IsNullOrEmpty(org.Email))
                values.Add(UserAccount.DtsFields.Email_1, org.Email);
            return users.Records.Create(values);
        }

        private OrganizationAccount First(DeclaredDtsField field, string value)
        {
            if (String.IsNullOrEmpty(value))
                return null;
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.AddEqualCondition(field, value);
            st.AddEqualCondition(UserAccount.DtsFields.Category, (int)UserAccount.CategoryEnum.Organization);
            int id = _session.Projects.GetUsersProject().Records.GetFirstID(st);
            return id == ChoiceTable.ID_NotFound ? null : new OrganizationAccount(_session, id);
        }
    }

    /// <summary>
    /// The program's built-in user groups, and the group that goes with a user category.
    /// </summary>
    public static class UserGroup
    {
        public static class BuiltinGroups
        {
            public static class Users { public const string Name = "Users"; }
            public static class Students { public const string Name = "Students"; }
            public static class Teachers { public const string Name = "Teachers"; }
            public static class Employees { public const string Name = "Employees"; }
        }

        /// <summary>
        /// The group of a category (its name or number): Students for students, Teachers for
        /// teachers, staff and administrators, "" for others.
        /// </summary>
        public static string GetFromCategory(string category)
        {
            UserAccount.CategoryEnum value;
            if (!Enum.TryParse(category.Replace(" ", "_"), true, out value))
                return "";
            switch (value)
            {
                case UserAccount.CategoryEnum.Student:
                    return BuiltinGroups.Students.Name;
                case UserAccount.CategoryEnum.Teacher:
                case UserAccount.CategoryEnum.Teacher_Staff:
                case UserAccount.CategoryEnum.Staff:
                case UserAccount.CategoryEnum.Administrator:
                    return BuiltinGroups.Teachers.Name;
                default:
                    return "";
            }
        }

        /// <summary>
        /// The category that the groups imply: Student for Students, Teacher for Teachers, else "".
        /// </summary>
        public static string GetCategoryFromGroups(string[] groups)
        {
            if (groups == null)
                return "";
            if (groups.Contains(BuiltinGroups.Students.Name, StringComparer.OrdinalIgnoreCase))
                return UserAccount.CategoryEnum.Student.ToString();
            if (groups.Contains(BuiltinGroups.Teachers.Name, StringComparer.OrdinalIgnoreCase))
                return UserAccount.CategoryEnum.Teacher.ToString();
            return "";
        }
    }

    public static class Role
    {
        /// <summary>
        /// Kinds of role: each is the choice list of a users-project field.
        /// </summary>
        public enum Type
        {
            Departments,
            UserTitles
        }

        public enum Status
        {
            Inactive = 0,
            Active = 1
        }
    }

    /// <summary>
    /// The roles (departments, job titles): the choice lists of the users' Department and JobTitle
    /// fields.
    /// </summary>
    public class RolesMgr
    {
        private readonly MqCensusSessionCore _session;

        public RolesMgr(MqCensusSessionCore session)
        {
            _session = session;
        }

        public bool Exists(Role.Type type, string name)
        {
            return Choices(type).ValueExists(name);
        }

        /// <summary>
        /// Adds the role and returns its ID.
        /// </summary>
        public int Add(Role.Type type, string name)
        {
            return Choices(type).AddChoiceToDB(name);
        }

        private ChoiceTable Choices(Role.Type type)
        {
            DeclaredDtsField field = type == Role.Type.Departments ? UserAccount.DtsFields.Department : UserAccount.DtsFields.JobTitle;
            return _session.Projects.GetUsersProject().Fields.GetField(field).ChoiceValues;
        }
    }
}
