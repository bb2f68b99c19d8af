using System;
using System.Data;
using System.Linq;

using CyneZo;

namespace MqCenCore
{
    /// <summary>
    /// A project: a kind of record (users, assets, configuration items, ...) with its fields and
    /// data stores. Its row in tblProjects of the definitions database names its database and its
    /// records table.
    /// </summary>
    public partial class VNProject
    {
        /// <summary>
        /// Projects by ID; the names callers use for one project share its ID.
        /// </summary>
        public enum ProjTemplate
        {
            HDTicket = 2,
            HelpDesk = HDTicket,
            Action = 3,
            Users = 8,
            UserAccounts = Users,
            People = Users,
            EnrolUser = Users,
            UserGroups = 9,
            Active_Directory = 12,
            Asset = 15,
            HITAsset = Asset,
            Devices = Asset,
            Computers = Asset,
            Resources = Asset,
            google = Asset,
            VIZOR_ASSETS = Asset,
            _15_Census_Assets = Asset,
            ConfigurationItem = 28,
            ConfigurationAssets = ConfigurationItem,
            ServiceConfigurationItems = ConfigurationItem,
            SystemProperties = ConfigurationItem,
            _28_Config_Import_Export = ConfigurationItem,
            ImportSource = ConfigurationItem,
            Accounts = 30,
            AssetPlanCycleAndDisposal = Asset,
            Property = 32,
            RecordProfile = Users,
            Widgets = 40
        }

        private readonly string _database;
        private VNDataStoreCollection _stores;
        private FieldCollection _fields;

        internal VNProject(MqCensusSessionCore session, DataRow row)
        {
            Session = session;
            ID = MqUtilsNET.MqCenUtils.IfNullL(row["nID"]);
            Name = MqUtilsNET.MqCenUtils.IfNull(row["tName"]);
            MainTable = MqUtilsNET.MqCenUtils.IfNull(row["tTable"]);
            _database = MqUtilsNET.MqCenUtils.IfNull(row["tDatabase"]);
            Records = new DtsRecordCollection(this);
        }

        /// <summary>
        /// What a project can do, rows of tblProjectFeatures in the definitions database.
        /// </summary>
        public enum ProjectFeature
        {
            Email
        }

        public MqCensusSessionCore Session { get; }
        public int ID { get; }
        public string Name { get; }
        public DtsRecordCollection Records { get; }

        public ProjTemplate TemplateID
        {
            get { return (ProjTemplate)ID; }
        }

        /// <summary>
        /// The project as the host application's project object.
        /// </summary>
        public MqCenX20.CMqProject MqProject
        {
            get { return new MqCenX20.CMqProject(ID, Name); }
        }

        /// <summary>
        /// The table that holds the project's records.
        /// </summary>
        internal string MainTable { get; }

        /// <summary>
        /// The store of a type: the session's store of that type where the program has one,
        /// otherwise the project's own database.
        /// </summary>
        public VNDataStore DataStore(VNDataStore.DataStoreType dsType)
        {
            return Session.DataStore(dsType, ID) ?? DataStore();
        }

        /// <summary>
        /// The project's own database, which holds its records.
        /// </summary>
        public VNDataStore DataStore()
        {
            return Session.GetDatabase(_database);
        }

        public VNDataStoreCollection VNDataStores
        {
            get
            {
                if (_stores == null)
                {
                    _stores = new VNDataStoreCollection();
                    foreach (VNDataStore.DataStoreType dsType in Enum.GetValues(typeof(VNDataStore.DataStoreType)))
                        _stores.Add(dsType, DataStore(dsType));
                }
                return _stores;
            }
        }

        /// <summary>
        /// The project's field definitions, from tblDtsFields of the definitions store.
        /// </summary>
        public FieldCollection Fields
        {
            get
            {
                if (_fields == null)
                    _fields = new FieldCollection(DataStore(VNDataStore.DataStoreType.cenDef), VNDataStores, ID);
                return _fields;
            }
        }

        public FieldValueCollection FieldValuesToSave()
        {
            return new FieldValueCollection(this);
        }

        public DataSet ExecuteQuery(string sql)
        {
            return DataStore().ExecuteQuery(sql);
        }

        public int ExecuteNonQuery(SQLStatementBuilder st)
        {
            return DataStore().ExecuteNonQuery(st);
        }

        public bool SupportsFeature(ProjectFeature feature)
        {
            return Session.Projects.GetProjectsToService(feature.ToString()).Contains(ID);
        }

        /// <summary>
        /// A folder of the temp folder for the project's passing files, such as mail attachments.
        /// </summary>
        public string DataFilesTempLocation
        {
            get { return System.IO.Path.Combine(System.IO.Path.GetTempPath(), "MqCenCore", "Project" + ID); }
        }
    }
}
