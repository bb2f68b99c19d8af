using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using MqDBTools404;
using MqUtilsNET;

namespace CyneZo
{
    /// <summary>
    /// The definition of an outside data source, as a connector's settings hold it.
    /// </summary>
    public class DataSourceSettings
    {
        public string Location { get; set; } = "";
        public string Name { get; set; } = "";
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
        public string Crypt { get; set; } = "";
        public VNDataStore.Providers Provider { get; set; } = VNDataStore.Providers.SQLServerNative;
        public VNDataStore.DataSoureTypes DSType { get; set; } = VNDataStore.DataSoureTypes.Database;
        public bool WindowsAuthentication { get; set; }
    }

    /// <summary>
    /// One database. Failures are logged and kept in LastErrorMessage; queries then return null,
    /// ExecuteNonQuery -1.
    /// </summary>
    public class VNDataStore
    {
        public enum DataStoreType
        {
            Config = 1,
            Users = 2,
            Actions = 3,
            Resources = 4,
            Mail = 5,
            cenDef = 6,
            cenUsers = 7,
            LocalDBSQLServer = 8,
            SQLServer_Web = 9
        }

        public enum Providers
        {
            SQLServerNative = 1
        }

        public enum DataSoureTypes
        {
            Database = 1
        }

        private readonly CMqDataStore _store;

        public VNDataStore(CMqDataStore mqStore)
        {
            _store = mqStore;
        }

        /// <summary>
        /// A connection string without a database names the database by name.
        /// </summary>
        public VNDataStore(string connectionString, string name)
        {
            if (connectionString.IndexOf("Database=", StringComparison.OrdinalIgnoreCase) < 0 && !String.IsNullOrEmpty(name))
                connectionString = connectionString.TrimEnd(';') + ";Database=" + name;
            _store = new CMqDataStore(connectionString);
        }

        /// <summary>
        /// An outside source: its server, database and login. Windows authentication has no
        /// login of its own here, so the configured server account is used.
        /// </summary>
        public VNDataStore(DataSourceSettings source)
        {
            string conn;
            if (source.WindowsAuthentication)
                conn = SQLServerManager.ConnectionString(source.Name);
            else
                conn = "Server=" + source.Location + ";Database=" + source.Name + ";User Id=" + source.Username + ";Password=" + source.Password;
            _store = new CMqDataStore(conn);
        }

        public CMqDataStore MQDataStore
        {
            get { return _store; }
        }

        public Providers ProviderType
        {
            get { return Providers.SQLServerNative; }
        }

        public string DatabaseName
        {
            get { return _store.DatabaseName; }
        }

        public string DatabaseFullName
        {
            get { return _store.ServerName + "." + _store.DatabaseName; }
        }

        public string LastErrorMessage { get; private set; } = "";

        private void Failed(Exception ex, string sql)
        {
            LastErrorMessage = ex.Message;
            MqEventLog.LogError("VNDataStore, error in " + DatabaseFullName + " running: " + sql + "\n" + ex.Message);
        }

        public bool TestConnection()
        {
            try
            {
                _store.Open().Dispose();
                LastErrorMessage = "";
                return true;
            }
            catch (Exception ex)
            {
                Failed(ex, "(connection test)");
                return false;
            }
        }

        public DataSet ExecuteQuery(string sql)
        {
            return Run(sql, () => _store.ExecuteQuery(sql), null);
        }

        public DataSet ExecuteQuery(SQLStatementBuilder st)
        {
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            string sql = st.GetSQL(parameters);
            return Run(sql, () => _store.ExecuteQuery(sql, parameters), null);
        }

        public VNDataRowCollection ExecuteQuery_GetRows(string sql)
        {
            return new VNDataRowCollection(ExecuteQuery(sql));
        }

        public int ExecuteNonQuery(string sql)
        {
            return ExecuteNonQuery(sql, 0);
        }

        public int ExecuteNonQuery(string sql, int timeoutSeconds)
        {
            return Run(sql, () => _store.ExecuteNonQuery(sql, null, timeoutSeconds), -1);
        }

        public int ExecuteNonQuery(SQLStatementBuilder st)
        {
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            string sql = st.GetSQL(parameters);
            return Run(sql, () => _store.ExecuteNonQuery(sql, parameters), -1);
        }

        public object ExecuteScalar(string sql)
        {
            return Run(sql, () => _store.ExecuteScalar(sql), null);
        }

        public object ExecuteScalar(SQLStatementBuilder st)
        {
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            string sql = st.GetSQL(parameters);
            return Run(sql, () => _store.ExecuteScalar(sql, parameters), null);
        }

        private T Run<T>(string sql, Func<T> run, T failed)
        {
            try
            {
                return run();
            }
            catch (Exception ex)
            {
                Failed(ex, sql);
                return failed;
            }
        }

        /// <summary>
        /// The first column of the first row as a number, or -5555 when there is no row.
        /// </summary>
        public int Execute_GetID(string sql)
        {
            int[] ids = Execute_GetIDs(sql);
            return ids.Length > 0 ? ids[0] : ChoiceTable.ID_NotFound;
        }

        /// <summary>
        /// The first column of every row as numbers; empty when the query fails.
        /// </summary>
        public int[] Execute_GetIDs(string sql)
        {
            DataSet ds = ExecuteQuery(sql);
            if (ds == null)
                return new int[0];
            return ds.Tables[0].Rows.Cast<DataRow>().Select(r => MqCenUtils.IfNullL(r[0])).ToArray();
        }

        /// <summary>
        /// The first row, or null when there is none.
        /// </summary>
        public VNDataRow GetRow(string sql)
        {
            return FirstRow(ExecuteQuery(sql));
        }

        public VNDataRow GetRow(SQLStatementBuilder st)
        {
            return FirstRow(ExecuteQuery(st));
        }

        private static VNDataRow FirstRow(DataSet ds)
        {
            if (ds == null || ds.Tables[0].Rows.Count == 0)
                return null;
            return new VNDataRow(ds.Tables[0].Rows[0]);
        }

        /// <summary>
        /// The number of rows the query returns; -1 when it fails.
        /// </summary>
        public int GetRowCount(string sql)
        {
            DataSet ds = ExecuteQuery(sql);
            return ds == null ? -1 : ds.Tables[0].Rows.Count;
        }

        /// <summary>
        /// The number of rows the query selects, counted by the server; -1 when it fails.
        /// </summary>
        public int GetCount(SQLStatement query)
        {
            string sql = "SELECT COUNT(*) FROM " + query.From;
            if (!String.IsNullOrWhiteSpace(query.Where))
                sql += " WHERE " + query.Where;
            object count = ExecuteScalar(sql);
            return count == null ? -1 : MqCenUtils.IfNullL(count);
        }

        public DBTable GetTable(string tableName)
        {
            return new DBTable(this, tableName);
        }
    }

    /// <summary>
    /// The data stores of a project, one per type.
    /// </summary>
    public class VNDataStoreCollection
    {
        private readonly Dictionary<VNDataStore.DataStoreType, VNDataStore> _stores = new Dictionary<VNDataStore.DataStoreType, VNDataStore>();

        public void Add(VNDataStore.DataStoreType dsType, VNDataStore store)
        {
            _stores[dsType] = store;
        }

        /// <summary>
        /// Null when the project has no store of that type.
        /// </summary>
        public VNDataStore Get(VNDataStore.DataStoreType dsType)
        {
            VNDataStore store;
            _stores.TryGetValue(dsType, out store);
            return store;
        }

        public VNDataStore Get(int dsType)
        {
            return Get((VNDataStore.DataStoreType)dsType);
        }
    }
}
