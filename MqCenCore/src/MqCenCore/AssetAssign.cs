namespace MqCenCore
{
    public partial class Asset
    {
        /// <summary>
        /// The asset's primary user as the source named it.
        /// </summary>
        public string PrimaryUser
        {
            get { return _record.GetFieldValueS(DtsFields.Primary_User); }
        }

        /// <summary>
        /// Allocates the asset to the account.
        /// </summary>
        public bool Assign(UserAccount account)
        {
            return _record.UpdateField(DtsFields.Allocated_To_Person, account.ID);
        }
    }
}
