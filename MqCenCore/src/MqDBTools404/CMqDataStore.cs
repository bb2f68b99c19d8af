using System;
using System.Collections.Generic;
using System.Data;
using MySqlConnector;

namespace MqDBTools404
{
    /// <summary>
    /// A connection to one database. The server is MariaDB standing in for SQL Server: every
    /// connection runs in sql_mode MSSQL, and T-SQL text is rewritten by SqlServer.TSqlRewriter
    /// just before it runs. Errors are thrown to the caller.
    /// </summary>
    public class CMqDataStore
    {
        public CMqDataStore(string connectionString)
        {
            ConnectionString = connectionString;
            // The string is parsed here, so a malformed connection string throws in the
            // constructor before any connection is made.
            MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder(connectionString);
            DatabaseName = builder.Database;
            ServerName = builder.Server;
        }

        public string ConnectionString { get; }
        public string DatabaseName { get; }
        public string ServerName { get; }

        /// <summary>
        /// The caller owns the returned connection and must dispose it.
        /// </summary>
        public MySqlConnection Open()
        {
            MySqlConnection conn = new MySqlConnection(ConnectionString);
            conn.Open();
            // Session settings last only as long as the session, so the mode is set on every open.
            // With NO_BACKSLASH_ESCAPES a backslash inside a quoted literal is an ordinary
            // character, as it is in SQL Server.
            using (MySqlCommand mode = new MySqlCommand("SET SESSION sql_mode='MSSQL,NO_BACKSLASH_ESCAPES'", conn))
                mode.ExecuteNonQuery();
            return conn;
        }

        private static MySqlCommand Command(MySqlConnection conn, string sql, IEnumerable<KeyValuePair<string, object>> parameters, int timeoutSeconds)
        {
            // All three Execute methods go through this call, so every statement is rewritten
            // before it runs.
            MySqlCommand cmd = new MySqlCommand(SqlServer.TSqlRewriter.Rewrite(sql), conn);
            // A value of 0 keeps the connector's default timeout.
            if (timeoutSeconds > 0)
                cmd.CommandTimeout = timeoutSeconds;
            if (parameters != null)
            {
                foreach (KeyValuePair<string, object> p in parameters)
                    cmd.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
                // Prepared on the server, the values travel apart from the text.
                if (cmd.Parameters.Count > 0)
                    cmd.Prepare();
            }
            return cmd;
        }

        public DataSet ExecuteQuery(string sql, IEnumerable<KeyValuePair<string, object>> parameters = null)
        {
            DataSet ds = new DataSet();
            using (MySqlConnection conn = Open())
            using (MySqlCommand cmd = Command(conn, sql, parameters, 0))
            using (MySqlDataAdapter adapter = new MySqlDataAdapter(cmd))
                adapter.Fill(ds);
            // A statement that returns no result set leaves no table, so an empty one is added and
            // Tables[0] always exists.
            if (ds.Tables.Count == 0)
                ds.Tables.Add(new DataTable());
            return ds;
        }

        public int ExecuteNonQuery(string sql, IEnumerable<KeyValuePair<string, object>> parameters = null, int timeoutSeconds = 0)
        {
            using (MySqlConnection conn = Open())
            using (MySqlCommand cmd = Command(conn, sql, parameters, timeoutSeconds))
                return cmd.ExecuteNonQuery();
        }

        public object ExecuteScalar(string sql, IEnumerable<KeyValuePair<string, object>> parameters = null)
        {
            using (MySqlConnection conn = Open())
            using (MySqlCommand cmd = Command(conn, sql, parameters, 0))
                return cmd.ExecuteScalar();
        }
    }
}
