namespace MqCenCore
{
    public partial class ConfigurationItem
    {
        private readonly MqCensusSessionCore _session;

        public ConfigurationItem(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// The record ID of the item in the configuration-item project.
        /// </summary>
        public int ID { get; set; }

        public DtsRecord DtsRecord
        {
            get { return _session.Projects.Get(VNProject.ProjTemplate.ConfigurationItem).Records.GetRecord(ID); }
        }
    }
}
