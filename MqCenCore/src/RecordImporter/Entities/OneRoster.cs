/*
 * Plain classes that Newtonsoft.Json fills from OneRoster answers. A container holds an orgs or
 * users object, and that object's lists carry school, student or staff details. Student and staff
 * details take the user fields of OneRosterUserDetail and add fields of their own.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

// The answers of the OneRoster service (ims/oneroster/v1p1). Students and staff are read into
// tables by their properties: text properties become columns, nested objects dotted columns
// ("name.familyName"), which the import rule's mappings name.
namespace RecordImporter.Entities.OneRoster
{
    public class OneRosterSchoolContainer
    {
        /// <summary>
        /// Stays null when the answer has no orgs property.
        /// </summary>
        public OneRosterOrgs orgs { get; set; }
    }

    public class OneRosterOrgs
    {
        /// <summary>
        /// The named converter reads this list instead of the default list handling.
        /// </summary>
        [JsonConverter(typeof(SingleOrArrayConverter<OneRosterSchoolDetail>))]
        public List<OneRosterSchoolDetail> school { get; set; }
    }

    public class OneRosterSchoolDetail
    {
        public string sourceId { get; set; }
        public string name { get; set; }
        public string identifier { get; set; }
        public OneRosterMetadata metadata { get; set; }
    }

    /// <summary>
    /// Only city is read. Newtonsoft.Json ignores the other metadata properties by default.
    /// </summary>
    public class OneRosterMetadata
    {
        public string city { get; set; }
    }

    public class OneRosterStudentContainer
    {
        public OneRosterUsers users { get; set; }
    }

    public class OneRosterStaffContainer
    {
        public OneRosterUsers users { get; set; }
    }

    /// <summary>
    /// One class serves both answers. In a student answer staff stays null, and in a staff answer
    /// student stays null, because absent properties are not set.
    /// </summary>
    public class OneRosterUsers
    {
        [JsonConverter(typeof(SingleOrArrayConverter<OneRosterStudentDetail>))]
        public List<OneRosterStudentDetail> student { get; set; }

        [JsonConverter(typeof(SingleOrArrayConverter<OneRosterStaffDetail>))]
        public List<OneRosterStaffDetail> staff { get; set; }
    }

    /// <summary>
    /// Holds the fields shared by students and staff, so both tables get these columns.
    /// </summary>
    public class OneRosterUserDetail
    {
        public string sourceId { get; set; }
        public string status { get; set; }
        public string username { get; set; }
        public string givenName { get; set; }
        public string familyName { get; set; }
        public string middleName { get; set; }
        public string identifier { get; set; }
        public string email { get; set; }
        public string phone { get; set; }
        public string role { get; set; }
    }

    public class OneRosterStudentDetail : OneRosterUserDetail
    {
        public string grade { get; set; }
        public string location { get; set; }
        public string homeroomTeacher { get; set; }
    }

    /// <summary>
    /// Staff add title and department to the shared user fields.
    /// </summary>
    public class OneRosterStaffDetail : OneRosterUserDetail
    {
        public string title { get; set; }
        public string department { get; set; }
    }
}
