/*
 * Plain Newtonsoft.Json classes that mirror the nested JSON of the service, from a container
 * object down to leaf values. Each container holds one wrapper, and the wrapper's list property is
 * read through SingleOrArrayConverter, so one item and many items both become a List. Every leaf
 * value is a string, dates and years included. A key with no matching property is not kept, and a
 * missing key leaves its property null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

// The answers of the PowerSchool service (ws/v1). A list with one item comes as a lone object.
// Students and staff are read into tables by their properties: text properties become columns,
// nested objects dotted columns ("name.last_name"), which the import rule's mappings name.
namespace RecordImporter.Entities.PowerSchool
{
    /// <summary>
    /// Top level of the district answer; district stays null when the JSON has no such key.
    /// </summary>
    public class PowerSchoolDistrictContainer
    {
        public PowerSchoolDistrictDetail district { get; set; }
    }

    public class PowerSchoolDistrictDetail
    {
        public string name { get; set; }
        public string uuid { get; set; }
    }

    public class PowerSchoolSchoolContainer
    {
        public PowerSchoolSchools schools { get; set; }
    }

    public class PowerSchoolSchools
    {
        /// <summary>
        /// Lets a school list that holds one entry, sent as an object, still deserialize into a
        /// one-item list; without the converter, Newtonsoft cannot read an object into a List.
        /// </summary>
        [JsonConverter(typeof(SingleOrArrayConverter<PowerSchoolSchoolDetail>))]
        public List<PowerSchoolSchoolDetail> school { get; set; }
    }

    public class PowerSchoolSchoolDetail
    {
        public string id { get; set; }
        public string name { get; set; }
        public string school_number { get; set; }
        /// <summary>
        /// Only the physical address is read; other keys under addresses have no property here and
        /// are dropped.
        /// </summary>
        public PowerSchoolAddresses addresses { get; set; }
    }

    public class PowerSchoolAddresses
    {
        public PowerSchoolAddress physical { get; set; }
    }

    public class PowerSchoolAddress
    {
        public string street { get; set; }
        public string city { get; set; }
        public string state_province { get; set; }
        public string postal_code { get; set; }
    }

    public class PowerSchoolName
    {
        public string first_name { get; set; }
        public string middle_name { get; set; }
        public string last_name { get; set; }
    }

    public class PowerSchoolStudentContainer
    {
        public PowerSchoolStudents students { get; set; }
    }

    public class PowerSchoolStudents
    {
        [JsonConverter(typeof(SingleOrArrayConverter<PowerSchoolStudentDetail>))]
        public List<PowerSchoolStudentDetail> student { get; set; }
    }

    public class PowerSchoolStudentDetail
    {
        public string id { get; set; }
        public string local_id { get; set; }
        public string student_username { get; set; }
        /// <summary>
        /// Staff use the same type, so both give the columns name.first_name, name.middle_name and
        /// name.last_name when read into a table.
        /// </summary>
        public PowerSchoolName name { get; set; }
        public PowerSchoolDemographics demographics { get; set; }
        public PowerSchoolEnrollment school_enrollment { get; set; }
        public PowerSchoolScheduleSetup schedule_setup { get; set; }
        public PowerSchoolContactInfo contact_info { get; set; }
        public PowerSchoolLunch lunch { get; set; }
    }

    public class PowerSchoolDemographics
    {
        public string gender { get; set; }
        /// <summary>
        /// Kept as the service's text with no parsing, so the format reaches the import mappings
        /// unchanged.
        /// </summary>
        public string birth_date { get; set; }
        public string projected_graduation_year { get; set; }
    }

    public class PowerSchoolEnrollment
    {
        public string enroll_status { get; set; }
        public string grade_level { get; set; }
        public string entry_date { get; set; }
        public string exit_date { get; set; }
        public string school_id { get; set; }
    }

    public class PowerSchoolScheduleSetup
    {
        public string home_room { get; set; }
    }

    public class PowerSchoolContactInfo
    {
        public string email { get; set; }
    }

    public class PowerSchoolLunch
    {
        public string lunch_id { get; set; }
    }

    public class PowerSchoolStaffContainer
    {
        public PowerSchoolStaffs staffs { get; set; }
    }

    public class PowerSchoolStaffs
    {
        [JsonConverter(typeof(SingleOrArrayConverter<PowerSchoolStaffDetail>))]
        public List<PowerSchoolStaffDetail> staff { get; set; }
    }

    public class PowerSchoolStaffDetail
    {
        public string id { get; set; }
        public string local_id { get; set; }
        public string admin_username { get; set; }
        public string teacher_username { get; set; }
        public PowerSchoolName name { get; set; }
        public PowerSchoolStaffEmails emails { get; set; }
        public PowerSchoolStaffPhones phones { get; set; }
        /// <summary>
        /// Read as one object; it has no SingleOrArrayConverter, so the JSON must give an object
        /// here, not an array.
        /// </summary>
        public PowerSchoolStaffAffiliation school_affiliations { get; set; }
    }

    public class PowerSchoolStaffEmails
    {
        public string work_email { get; set; }
    }

    public class PowerSchoolStaffPhones
    {
        public string home_phone { get; set; }
    }

    public class PowerSchoolStaffAffiliation
    {
        public string school_id { get; set; }
        public string type { get; set; }
        public string status { get; set; }
    }

    /// <summary>
    /// Root of a student answer with extension data; only the id and the table extension are read
    /// from it.
    /// </summary>
    public class PowerSchoolStudentExt
    {
        public PowerSchoolStudentExtData student { get; set; }
    }

    public class PowerSchoolStudentExtData
    {
        public string id { get; set; }
        /// <summary>
        /// The leading underscores match the JSON keys as written, since no JsonProperty attribute
        /// renames these properties.
        /// </summary>
        public PowerSchoolExtensionData _extension_data { get; set; }
    }

    public class PowerSchoolExtensionData
    {
        public PowerSchoolTableExtension _table_extension { get; set; }
    }

    public class PowerSchoolTableExtension
    {
        public string name { get; set; }

        /// <summary>
        /// Field list of the extension table; one field sent as an object becomes a one-item list.
        /// </summary>
        [JsonConverter(typeof(SingleOrArrayConverter<PowerSchoolExtensionField>))]
        public List<PowerSchoolExtensionField> _field { get; set; }
    }

    public class PowerSchoolExtensionField
    {
        /// <summary>
        /// One name/value pair of the extension table, both kept as strings.
        /// </summary>
        public string name { get; set; }
        public string value { get; set; }
    }
}
