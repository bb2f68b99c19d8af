namespace MqCenCore
{
    public partial class MqCensusSessionCore
    {
        /// <summary>
        /// The address the program is reached at from outside (the PublicURL setting); its web
        /// service is under connect/ there.
        /// </summary>
        public string PublicURL()
        {
            return Settings.GetSettingValue(ConfigurationItemManager.Setting.PublicURL);
        }
    }
}
