/*
 * Converter that the import framework uses for Google directory users. RequiredMappedFields builds
 * the column-to-field mapping once per instance. ConvertSourceValueToDataRowColumn fills those
 * columns from each User's properties, and ValidateAddDataRow filters the users.
 * ConvertMappedDataRowColumn adds a missing OU choice, then hands each column to a
 * UserDataConverter that shares the same rule. Groups are looked up through the directory service
 * while the e-mail is converted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;

using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using MqCenCore;
using MqUtilsNET;

namespace RecordImporter
{
    /// <summary>
    /// Turns Google directory users into user rows: ID, e-mail (also the user name), given,
    /// family and full name, OU, location and the local groups their OU and Google groups map to.
    /// </summary>
    public class GoogleUserDataConverter : IImportRecordConverter
    {
        private readonly MqCensusSessionCore _session;
        private readonly DirectoryService _directoryService;
        private readonly UserDataConverter _userDataConverter;
        /// <summary>
        /// Built on first access of RequiredMappedFields and reused after that; Map adds to it, so
        /// Map is only called once the list exists.
        /// </summary>
        private List<MappedField> _requiredMappedFields;

        public GoogleUserDataConverter(MqCensusSessionCore session, ImportRule importRule, DirectoryService directoryService)
        {
            _session = session;
            _directoryService = directoryService;
            ImportRule = importRule;
            // Does the standard conversion of every mapped column once the OU step in
            // ConvertMappedDataRowColumn is done.
            _userDataConverter = new UserDataConverter(session) { ImportRule = importRule };
        }

        public bool ConvertPropertiesInLowerLevels => false;

        public ImportRule ImportRule { get; set; }

        public List<MappedField> RequiredMappedFields
        {
            get
            {
                if (_requiredMappedFields == null)
                {
                    _requiredMappedFields = new List<MappedField>();
                    Map("Id", UserAccount.DtsFields.ExternalID);
                    Map("PrimaryEmail", UserAccount.DtsFields.Email_1);
                    Map("UserName", UserAccount.DtsFields.UserName);
                    Map("GivenName", UserAccount.DtsFields.First_Name);
                    Map("FamilyName", UserAccount.DtsFields.Last_Name);
                    Map("FullName", UserAccount.DtsFields.Full_Name);
                    // Only the OU mapping sets CreateChoiceValIfMissing, so it alone can add new
                    // choices to its field.
                    Map("OrgUnitPath", UserAccount.DtsFields.Organizational_Unit, true);
                    Map("City", UserAccount.DtsFields.City);
                    Map("Groups", UserAccount.DtsFields.Groups);
                }
                return _requiredMappedFields;
            }
        }

        private void Map(string column, DeclaredDtsField field, bool createChoice = false)
        {
            // Each mapping carries the rule's ID, so ImportRule must be set (the constructor does
            // this) before RequiredMappedFields is first read.
            _requiredMappedFields.Add(new MappedField(_session, ImportRule.ID) { ExternalFieldName = column, FieldID = field.ID, CreateChoiceValIfMissing = createChoice });
        }

        /// <summary>
        /// A choice the mapping may create (the OU) is added to the field's list when missing.
        /// </summary>
        public void ConvertMappedDataRowColumn(DataColumn col, MappedDataRow record, MappedField mappedField)
        {
            if (mappedField != null && mappedField.CreateChoiceValIfMissing)
            {
                CyneZo.Field field = _session.Projects.GetUsersProject().Fields.GetField(mappedField.FieldID);
                // An empty value adds no choice, and a value already in the field's choices is not
                // added twice.
                string value = MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]);
                if (field != null && value != "" && !field.ChoiceValues.ValueExists(value))
                    field.ChoiceValues.AddChoiceToDB(value);
            }
            _userDataConverter.ConvertMappedDataRowColumn(col, record, mappedField);
        }

        /// <summary>
        /// Writes the user's name parts, user name, location and groups into their columns.
        /// </summary>
        public bool ConvertSourceValueToDataRowColumn<T>(DataRow convertedRow, PropertyInfo property, T sourceObject)
        {
            User user = sourceObject as User;
            if (user == null)
                return false;
            // One property can fill several columns, and Suspended is claimed but writes nothing;
            // any other property returns false and is left to the caller.
            switch (property.Name)
            {
                case nameof(User.Name):
                    convertedRow["GivenName"] = user.Name?.GivenName ?? "";
                    convertedRow["FamilyName"] = user.Name?.FamilyName ?? "";
                    convertedRow["FullName"] = user.Name?.FullName ?? "";
                    return true;
                case nameof(User.PrimaryEmail):
                    convertedRow["PrimaryEmail"] = user.PrimaryEmail ?? "";
                    convertedRow["UserName"] = user.PrimaryEmail ?? "";
                    string domain = (user.PrimaryEmail ?? "").Substring((user.PrimaryEmail ?? "").IndexOf('@') + 1);
                    // Groups are filled from the user's OU, ID and this domain through the
                    // directory service.
                    convertedRow["Groups"] = new GoogleUser().GetVZGroups(user.OrgUnitPath, user.Id, ImportRule, domain, _directoryService);
                    return true;
                case nameof(User.Locations):
                    // Only the first location is used, and only when the rule has an Organization;
                    // otherwise City is not written.
                    if (user.Locations != null && user.Locations.Count > 0 && ImportRule.Organization != null)
                        convertedRow["City"] = GoogleLocation.ConvertTo(user.Locations[0], ImportRule.Organization).City ?? "";
                    return true;
                case nameof(User.Suspended):
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Users with no e-mail are left out.
        /// </summary>
        public bool ValidateAddDataRow<T>(T sourceObject)
        {
            User user = sourceObject as User;
            // Objects that are not Users pass; only a User with a null or empty PrimaryEmail is
            // rejected.
            return user == null || !String.IsNullOrEmpty(user.PrimaryEmail);
        }
    }
}
