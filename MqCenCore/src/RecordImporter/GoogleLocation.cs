/*
 * Maps a Google user location onto a LocationBase, taking the country from the organization
 * account instead of the location and copying area, building, floor, section and desk code field
 * by field.
 */
using System;
using MqUtilsNET;
using GoogleConstants = Google.Apis.Admin.Directory.directory_v1;
using GoogleData = Google.Apis.Admin.Directory.directory_v1.Data;

namespace RecordImporter
{
    internal class GoogleLocation
    {
        public static MqUtilsNET.LocationBase ConvertTo(GoogleData.UserLocation glocation, MqCenCore.OrganizationAccount organization)
        {
            var result = new MqUtilsNET.LocationBase();
            result.Country = organization.ResolveCountry();
            result.City = glocation.Area;
            // An area of "desk" in any letter case becomes an empty city; a null area stays null.
            if(result.City != null && result.City.ToLower() == "desk")
            {
                result.City = "";
            }
            result.Building_School = glocation.BuildingId;
            result.Floor = glocation.FloorName;
            result.Room = glocation.FloorSection;
            result.RoomSubLocation = glocation.DeskCode;
            return result;
        }

    }
}
