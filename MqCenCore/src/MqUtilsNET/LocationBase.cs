namespace MqUtilsNET
{
    /// <summary>
    /// Where someone or something is, from the country down to a place in a room.
    /// </summary>
    public class LocationBase
    {
        public string Country { get; set; } = "";
        public string City { get; set; } = "";
        public string Building_School { get; set; } = "";
        public string Floor { get; set; } = "";
        public string Room { get; set; } = "";
        public string RoomSubLocation { get; set; } = "";
    }

    public static class CenUtilsNETConstants
    {
        /// <summary>
        /// How dates and times are written in texts the program shows.
        /// </summary>
        public const string DATETIME_OUTPUT_FORMAT = "yyyy-MM-dd HH:mm:ss";
    }
}
