using CyneZo;

namespace MqCenCore
{
    /// <summary>
    /// Makes sure the users project's data holds what the program relies on.
    /// </summary>
    public class UsersSetup
    {
        private readonly VNProject _users;

        public UsersSetup(VNProject usersProject)
        {
            _users = usersProject;
        }

        /// <summary>
        /// Adds to the users table the columns of the fields that identify organizations (the
        /// abbreviation, the network domain, the security type) where they are missing.
        /// </summary>
        public void Setup_Fields()
        {
            foreach (DeclaredDtsField declared in new[] { UserAccount.DtsFields.Abbreviation, UserAccount.DtsFields.Network_Domain, UserAccount.DtsFields.Security_Type })
            {
                Field field = _users.Fields.GetField(declared);
                _users.DataStore(field.TableDSType).GetTable(field.Table).AddField(field.Name, field.DataType);
            }
        }
    }
}
