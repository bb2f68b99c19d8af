namespace RecordImporter
{
    using MqCenCore;

    public partial class JAMFComputer
    {
        private ImportRule _importRule;
        private readonly MqCensusSessionCore _session;

        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        /// <value>
        /// The identifier.
        /// </value>
        public int id { get; set; }
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string name { get; set; }
        /// <summary>
        /// Gets or sets the udid.
        /// </summary>
        /// <value>
        /// The udid.
        /// </value>
        public string udid { get; set; }
        /// <summary>
        /// Gets or sets the serial number.
        /// </summary>
        /// <value>
        /// The serial number.
        /// </value>
        public string serial_number { get; set; }
        /// <summary>
        /// Gets or sets the mac address.
        /// </summary>
        /// <value>
        /// The mac address.
        /// </value>
        public string mac_address { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="JAMFComputer"/> is managed.
        /// </summary>
        /// <value>
        ///   <c>true</c> if managed; otherwise, <c>false</c>.
        /// </value>
        public bool managed { get; set; }
        /// <summary>
        /// Gets or sets the model.
        /// </summary>
        /// <value>
        /// The model.
        /// </value>
        public string model { get; set; }
        /// <summary>
        /// Gets or sets the username.
        /// </summary>
        /// <value>
        /// The username.
        /// </value>
        public string username { get; set; }
        /// <summary>
        /// Gets or sets the department.
        /// </summary>
        /// <value>
        /// The department.
        /// </value>
        public string department { get; set; }
        /// <summary>
        /// Gets or sets the building.
        /// </summary>
        /// <value>
        /// The building.
        /// </value>
        public string building { get; set; }
        /// <summary>
        /// The report dates are kept as strings exactly as received. No date parsing is done here.
        /// </summary>
        public string report_date_utc { get; set; }
        public string report_date_epoch { get; set; }

        /// <summary>
        /// Used when the computer needs the session and rule, for example to resolve related
        /// records.
        /// </summary>
        public JAMFComputer(VNProject assetProject, ImportRule importRule)
        {
            _assetProject = assetProject;
            _session = _assetProject.Session;
            _importRule = importRule;
        }

        /// <summary>
        /// Parameterless constructor for JSON deserialization. Objects built this way have no
        /// session or rule.
        /// </summary>
        public JAMFComputer() : base()
        {
        }

        private ImportRule ImportRule
        {
            get { return _importRule; }
            set { _importRule = value; }
        }
    }
}
