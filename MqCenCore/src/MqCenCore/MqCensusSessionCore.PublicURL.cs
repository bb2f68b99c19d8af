namespace MqCenCore
{
    public partial class MqCensusSessionCore
    {
        /// <summary>
        /// The address the program's web service is reached at (the PublicURL setting), ending
        /// in "/".
        /// </summary>
        public string PublicURL()
        {
            string url = Settings.GetSettingValue(ConfigurationItemManager.Setting.PublicURL);
            return url == "" || url.EndsWith("/") ? url : url + "/";
        }
    }
}
