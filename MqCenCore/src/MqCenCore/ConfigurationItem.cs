/*
 * Declares the fixed record IDs of two configuration items and the DeclaredDtsField entries that
 * name the fields of configuration-item records. A DeclaredDtsField pairs a numeric field ID with
 * a column name. Records are read by passing such an entry to a DtsRecord getter, as Asset does
 * with its own DtsFields. Code in this document, such as the AssetBase constructor, tells fields
 * apart by ID and not by name, so each ID here must stay distinct.
 */
namespace MqCenCore
{
    /// <summary>
    /// A configuration item: a record of the configuration-item project, such as the program's
    /// global settings or an import rule.
    /// </summary>
    public partial class ConfigurationItem
    {
        /// <summary>
        /// Each member's value is the record ID of a fixed item; casting gives the number to pass
        /// where a record ID is taken, so (int)RecordIDs.ImportRule is 2.
        /// </summary>
        public enum RecordIDs
        {
            /// <summary>
            /// The item with ID 1 is the one read for settings that are not tied to any one rule.
            /// </summary>
            Global = 1,
            ImportRule = 2
        }

        /// <summary>
        /// The IDs run from 28001 to 28037, one per field in name order, with no gaps and no
        /// repeats. A clash with another declared field's ID would make an ID comparison take one
        /// field for the other.
        /// </summary>
        public static class DtsFields
        {
            public static readonly DeclaredDtsField AccessToken = new DeclaredDtsField(28001, "AccessToken");
            public static readonly DeclaredDtsField AddNewUserDepts = new DeclaredDtsField(28002, "AddNewUserDepts");
            public static readonly DeclaredDtsField ClientID = new DeclaredDtsField(28003, "ClientID");
            public static readonly DeclaredDtsField Configuration = new DeclaredDtsField(28004, "Configuration");
            public static readonly DeclaredDtsField Domain = new DeclaredDtsField(28005, "Domain");
            public static readonly DeclaredDtsField EntitiesToSynchronize = new DeclaredDtsField(28006, "EntitiesToSynchronize");
            public static readonly DeclaredDtsField Exclude = new DeclaredDtsField(28007, "Exclude");
            public static readonly DeclaredDtsField ExpirationDate = new DeclaredDtsField(28008, "ExpirationDate");
            public static readonly DeclaredDtsField Filter = new DeclaredDtsField(28009, "Filter");
            public static readonly DeclaredDtsField HostName = new DeclaredDtsField(28010, "HostName");
            public static readonly DeclaredDtsField ImportFiles = new DeclaredDtsField(28011, "ImportFiles");
            public static readonly DeclaredDtsField LastImportedItem = new DeclaredDtsField(28012, "LastImportedItem");
            public static readonly DeclaredDtsField LastRun = new DeclaredDtsField(28013, "LastRun");
            /// <summary>
            /// Log and Log2 are separate fields with their own IDs, 28014 and 28015.
            /// </summary>
            public static readonly DeclaredDtsField Log = new DeclaredDtsField(28014, "Log");
            public static readonly DeclaredDtsField Log2 = new DeclaredDtsField(28015, "Log2");
            public static readonly DeclaredDtsField MailClientID = new DeclaredDtsField(28016, "MailClientID");
            public static readonly DeclaredDtsField MailSecret = new DeclaredDtsField(28017, "MailSecret");
            public static readonly DeclaredDtsField MaximumItems = new DeclaredDtsField(28018, "MaximumItems");
            public static readonly DeclaredDtsField Method = new DeclaredDtsField(28019, "Method");
            public static readonly DeclaredDtsField Organization = new DeclaredDtsField(28020, "Organization");
            public static readonly DeclaredDtsField Password = new DeclaredDtsField(28021, "Password");
            public static readonly DeclaredDtsField Planned_End_Date = new DeclaredDtsField(28022, "Planned_End_Date");
            public static readonly DeclaredDtsField Port = new DeclaredDtsField(28023, "Port");
            public static readonly DeclaredDtsField RefreshToken = new DeclaredDtsField(28024, "RefreshToken");
            public static readonly DeclaredDtsField Scope = new DeclaredDtsField(28025, "Scope");
            public static readonly DeclaredDtsField SecretKey = new DeclaredDtsField(28026, "SecretKey");
            public static readonly DeclaredDtsField SourceType = new DeclaredDtsField(28027, "SourceType");
            public static readonly DeclaredDtsField SyncCustomFields = new DeclaredDtsField(28028, "SyncCustomFields");
            public static readonly DeclaredDtsField TenantID = new DeclaredDtsField(28029, "TenantID");
            /// <summary>
            /// The Total_ fields each have their own ID, so Total_Processed (28031) and
            /// Total_Processed2 (28032) are different fields.
            /// </summary>
            public static readonly DeclaredDtsField Total_Added2 = new DeclaredDtsField(28030, "Total_Added2");
            public static readonly DeclaredDtsField Total_Processed = new DeclaredDtsField(28031, "Total_Processed");
            public static readonly DeclaredDtsField Total_Processed2 = new DeclaredDtsField(28032, "Total_Processed2");
            public static readonly DeclaredDtsField Total_Synchronized2 = new DeclaredDtsField(28033, "Total_Synchronized2");
            public static readonly DeclaredDtsField Type = new DeclaredDtsField(28034, "Type");
            public static readonly DeclaredDtsField TypesToImport_OneRoster = new DeclaredDtsField(28035, "TypesToImport_OneRoster");
            public static readonly DeclaredDtsField TypesToImport_PowerSchool = new DeclaredDtsField(28036, "TypesToImport_PowerSchool");
            /// <summary>
            /// Username is the last of the 37 declared fields. A new field needs an ID that no
            /// field here uses, such as 28038.
            /// </summary>
            public static readonly DeclaredDtsField Username = new DeclaredDtsField(28037, "Username");
        }
    }
}
