// Stands in for Google.Apis.Admin.Directory.directory_v1.Data (not served here): the Directory API
// resources the program reads and sends, with their JSON names.
using System;
using System.Collections.Generic;
using Google.Apis.Requests;
using Google.Apis.Util;
using Newtonsoft.Json;

namespace Google.Apis.Admin.Directory.directory_v1.Data
{
    public abstract class DirectorySchema : IDirectResponseSchema
    {
        [JsonProperty("etag")]
        public virtual string ETag { get; set; }
    }

    /// <summary>
    /// A mobile device of the customer (the program only names the type).
    /// </summary>
    public class MobileDevice : DirectorySchema
    {
    }

    public class ChromeOsDevices : DirectorySchema
    {
        [JsonProperty("chromeosdevices")]
        public virtual IList<ChromeOsDevice> Chromeosdevices { get; set; }
        [JsonProperty("nextPageToken")]
        public virtual string NextPageToken { get; set; }
    }

    /// <summary>
    /// Only these fields of a device are mapped, far fewer than the real ChromeOsDevice has (it
    /// also maps, for example, the boot mode and the last enrollment time). Any other field in the
    /// JSON is dropped when a device is read, so a device that is read here and sent back through
    /// an update carries only these.
    /// </summary>
    public class ChromeOsDevice : DirectorySchema
    {
        [JsonProperty("deviceId")]
        public virtual string DeviceId { get; set; }
        [JsonProperty("serialNumber")]
        public virtual string SerialNumber { get; set; }
        [JsonProperty("orgUnitPath")]
        public virtual string OrgUnitPath { get; set; }
        [JsonProperty("annotatedAssetId")]
        public virtual string AnnotatedAssetId { get; set; }
        [JsonProperty("annotatedUser")]
        public virtual string AnnotatedUser { get; set; }
        [JsonProperty("annotatedLocation")]
        public virtual string AnnotatedLocation { get; set; }
        [JsonProperty("notes")]
        public virtual string Notes { get; set; }
        [JsonProperty("model")]
        public virtual string Model { get; set; }
        [JsonProperty("macAddress")]
        public virtual string MacAddress { get; set; }
        [JsonProperty("osVersion")]
        public virtual string OsVersion { get; set; }
        [JsonProperty("status")]
        public virtual string Status { get; set; }
        [JsonProperty("recentUsers")]
        public virtual IList<RecentUsersData> RecentUsers { get; set; }
        [JsonProperty("lastSync")]
        public virtual string LastSyncRaw { get; set; }

        /// <summary>
        /// lastSync (RFC 3339) as a DateTimeOffset.
        /// </summary>
        [JsonIgnore]
        public virtual DateTimeOffset? LastSyncDateTimeOffset
        {
            get { return Utilities.GetDateTimeOffsetFromString(LastSyncRaw); }
            set { LastSyncRaw = Utilities.GetStringFromDateTimeOffset(value); }
        }

        public class RecentUsersData
        {
            [JsonProperty("email")]
            public virtual string Email { get; set; }
            [JsonProperty("type")]
            public virtual string Type { get; set; }
        }
    }

    public class ChromeOsDeviceAction : DirectorySchema
    {
        [JsonProperty("action")]
        public virtual string Action { get; set; }
        [JsonProperty("deprovisionReason")]
        public virtual string DeprovisionReason { get; set; }
    }

    public class ChromeOsMoveDevicesToOu : DirectorySchema
    {
        [JsonProperty("deviceIds")]
        public virtual IList<string> DeviceIds { get; set; }
    }

    public class DirectoryChromeosdevicesIssueCommandRequest : DirectorySchema
    {
        [JsonProperty("commandType")]
        public virtual string CommandType { get; set; }
        [JsonProperty("payload")]
        public virtual string Payload { get; set; }
    }

    public class DirectoryChromeosdevicesIssueCommandResponse : DirectorySchema
    {
        [JsonProperty("commandId")]
        public virtual long? CommandId { get; set; }
    }

    public class Users : DirectorySchema
    {
        [JsonProperty("users")]
        public virtual IList<User> UsersValue { get; set; }
        [JsonProperty("nextPageToken")]
        public virtual string NextPageToken { get; set; }
    }

    /// <summary>
    /// This stub maps fewer fields than the real User, which also maps, for example, aliases,
    /// phones and custom schemas. Any other JSON field of a user is dropped on reading, and it is
    /// missing from the body of an update.
    /// </summary>
    public class User : DirectorySchema
    {
        [JsonProperty("id")]
        public virtual string Id { get; set; }
        [JsonProperty("primaryEmail")]
        public virtual string PrimaryEmail { get; set; }
        [JsonProperty("name")]
        public virtual UserName Name { get; set; }
        [JsonProperty("orgUnitPath")]
        public virtual string OrgUnitPath { get; set; }
        [JsonProperty("suspended")]
        public virtual bool? Suspended { get; set; }
        [JsonProperty("locations")]
        public virtual IList<UserLocation> Locations { get; set; }
    }

    public class UserName
    {
        [JsonProperty("givenName")]
        public virtual string GivenName { get; set; }
        [JsonProperty("familyName")]
        public virtual string FamilyName { get; set; }
        [JsonProperty("fullName")]
        public virtual string FullName { get; set; }
    }

    public class UserLocation
    {
        [JsonProperty("area")]
        public virtual string Area { get; set; }
        [JsonProperty("buildingId")]
        public virtual string BuildingId { get; set; }
        [JsonProperty("deskCode")]
        public virtual string DeskCode { get; set; }
        [JsonProperty("floorName")]
        public virtual string FloorName { get; set; }
        [JsonProperty("floorSection")]
        public virtual string FloorSection { get; set; }
    }

    public class Customer : DirectorySchema
    {
        [JsonProperty("customerDomain")]
        public virtual string CustomerDomain { get; set; }
        [JsonProperty("postalAddress")]
        public virtual CustomerPostalAddress PostalAddress { get; set; }
    }

    public class CustomerPostalAddress
    {
        [JsonProperty("organizationName")]
        public virtual string OrganizationName { get; set; }
        [JsonProperty("countryCode")]
        public virtual string CountryCode { get; set; }
    }

    public class Domains2 : DirectorySchema
    {
        [JsonProperty("domains")]
        public virtual IList<Domains> Domains { get; set; }
    }

    public class Domains : DirectorySchema
    {
        [JsonProperty("domainName")]
        public virtual string DomainName { get; set; }
    }

    public class OrgUnit : DirectorySchema
    {
        [JsonProperty("orgUnitId")]
        public virtual string OrgUnitId { get; set; }
        [JsonProperty("orgUnitPath")]
        public virtual string OrgUnitPath { get; set; }
    }

    public class OrgUnits : DirectorySchema
    {
        [JsonProperty("organizationUnits")]
        public virtual IList<OrgUnit> OrganizationUnits { get; set; }
    }

    public class Groups : DirectorySchema
    {
        [JsonProperty("groups")]
        public virtual IList<Group> GroupsValue { get; set; }
        [JsonProperty("nextPageToken")]
        public virtual string NextPageToken { get; set; }
    }

    public class Group : DirectorySchema
    {
        [JsonProperty("id")]
        public virtual string Id { get; set; }
        [JsonProperty("name")]
        public virtual string Name { get; set; }
        [JsonProperty("email")]
        public virtual string Email { get; set; }
    }

    public class Members : DirectorySchema
    {
        [JsonProperty("members")]
        public virtual IList<Member> MembersValue { get; set; }
        [JsonProperty("nextPageToken")]
        public virtual string NextPageToken { get; set; }
    }

    public class Member : DirectorySchema
    {
        [JsonProperty("id")]
        public virtual string Id { get; set; }
        [JsonProperty("email")]
        public virtual string Email { get; set; }
        [JsonProperty("type")]
        public virtual string Type { get; set; }
    }
}
