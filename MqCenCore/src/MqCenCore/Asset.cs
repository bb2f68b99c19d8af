namespace MqCenCore
{
    /// <summary>
    /// A device or other asset: a record of the assets project.
    /// </summary>
    public partial class Asset
    {
        /// <summary>
        /// The values of the Status field.
        /// </summary>
        public enum StatusLifeCycle
        {
            In_Stock = 1,
            ForRepair = 3,
            Lost = 4
        }

        public static class DtsFields
        {
            public static readonly DeclaredDtsField ActionOnAssignmentLimit = new DeclaredDtsField(15001, "ActionOnAssignmentLimit");
            public static readonly DeclaredDtsField ActivityLog = new DeclaredDtsField(15002, "ActivityLog");
            public static readonly DeclaredDtsField Allocated_To_Person = new DeclaredDtsField(15003, "Allocated_To_Person");
            public static readonly DeclaredDtsField AssetTag = new DeclaredDtsField(15004, "AssetTag");
            public static readonly DeclaredDtsField AssetType = new DeclaredDtsField(15005, "AssetType");
            public static readonly DeclaredDtsField AssetTypeFull = new DeclaredDtsField(15006, "AssetTypeFull");
            public static readonly DeclaredDtsField CartContainer = new DeclaredDtsField(15007, "CartContainer");
            public static readonly DeclaredDtsField ComputerName = new DeclaredDtsField(15008, "ComputerName");
            public static readonly DeclaredDtsField ExternalID = new DeclaredDtsField(15009, "ExternalID");
            public static readonly DeclaredDtsField ExternalID_Excel = new DeclaredDtsField(15010, "ExternalID_Excel");
            public static readonly DeclaredDtsField ExternalID_VecDiscovery = new DeclaredDtsField(15011, "ExternalID_VecDiscovery");
            public static readonly DeclaredDtsField ID = new DeclaredDtsField(15012, "nID");
            public static readonly DeclaredDtsField IntegrationSource = new DeclaredDtsField(15013, "IntegrationSource");
            public static readonly DeclaredDtsField LastActiveTime = new DeclaredDtsField(15014, "LastActiveTime");
            public static readonly DeclaredDtsField LastAudit = new DeclaredDtsField(15015, "LastAudit");
            public static readonly DeclaredDtsField Last_Imported_Date = new DeclaredDtsField(15016, "Last_Imported_Date");
            public static readonly DeclaredDtsField Last_Imported_Time = new DeclaredDtsField(15017, "Last_Imported_Time");
            public static readonly DeclaredDtsField Location = new DeclaredDtsField(15018, "Location");
            public static readonly DeclaredDtsField Location_Latitude = new DeclaredDtsField(15019, "Location_Latitude");
            public static readonly DeclaredDtsField Location_Longitude = new DeclaredDtsField(15020, "Location_Longitude");
            public static readonly DeclaredDtsField MAC_Address = new DeclaredDtsField(15021, "MAC_Address");
            public static readonly DeclaredDtsField Managed = new DeclaredDtsField(15022, "Managed");
            public static readonly DeclaredDtsField Manufacturer = new DeclaredDtsField(15023, "Manufacturer");
            public static readonly DeclaredDtsField Model = new DeclaredDtsField(15024, "Model");
            public static readonly DeclaredDtsField Model_Description = new DeclaredDtsField(15025, "Model_Description");
            public static readonly DeclaredDtsField Name = new DeclaredDtsField(15026, "Name");
            public static readonly DeclaredDtsField NeedsAttention_NotSeenRecently = new DeclaredDtsField(15027, "NeedsAttention_NotSeenRecently");
            public static readonly DeclaredDtsField Notes = new DeclaredDtsField(15028, "Notes");
            public static readonly DeclaredDtsField Organization = new DeclaredDtsField(15029, "Organization");
            public static readonly DeclaredDtsField Organizational_Unit = new DeclaredDtsField(15030, "Organizational_Unit");
            public static readonly DeclaredDtsField Phone_Number = new DeclaredDtsField(15031, "Phone_Number");
            public static readonly DeclaredDtsField Primary_User = new DeclaredDtsField(15032, "Primary_User");
            public static readonly DeclaredDtsField Required_Assets = new DeclaredDtsField(15033, "Required_Assets");
            public static readonly DeclaredDtsField School = new DeclaredDtsField(15034, "School");
            public static readonly DeclaredDtsField Send_For_Repair = new DeclaredDtsField(15035, "Send_For_Repair");
            public static readonly DeclaredDtsField SerialNumber = new DeclaredDtsField(15036, "SerialNumber");
            public static readonly DeclaredDtsField Source_Name = new DeclaredDtsField(15037, "Source_Name");
            public static readonly DeclaredDtsField Source_Type = new DeclaredDtsField(15038, "Source_Type");
            public static readonly DeclaredDtsField State = new DeclaredDtsField(15039, "State");
            public static readonly DeclaredDtsField Status = new DeclaredDtsField(15040, "Status");
            public static readonly DeclaredDtsField ToDoActions = new DeclaredDtsField(15041, "ToDoActions");
            public static readonly DeclaredDtsField Top_Console_User = new DeclaredDtsField(15042, "Top_Console_User");
            public static readonly DeclaredDtsField Track_As = new DeclaredDtsField(15043, "Track_As");
            public static readonly DeclaredDtsField UIDAcceptAsset = new DeclaredDtsField(15044, "UIDAcceptAsset");
            public static readonly DeclaredDtsField UpdatedDate = new DeclaredDtsField(15045, "UpdatedDate");
            public static readonly DeclaredDtsField User_Confirmation = new DeclaredDtsField(15046, "User_Confirmation");
        }
    }
}
