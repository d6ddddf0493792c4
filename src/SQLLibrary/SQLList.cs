/*
 * Wraps one SQL Server connection string and provides the steps of index maintenance: listing
 * servers and databases, testing a login, reading index fragmentation and running REORGANIZE or
 * REBUILD on a chosen index. CanConnect sets ConnectionString after a successful open, and reading
 * XML sets it through SavedConnectionString. Each later query opens its own short-lived connection
 * from that string. The server and database names are parsed from ConnectionString on every read,
 * and they form the identity that CompareTo uses when SQLListSaved looks up saved entries.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Data;
using System.Data.Sql;
using System.Data.SqlClient;

namespace RalreVan.SQLLibrary
{
    [Serializable]
    public class SQLList : IComparable<SQLList>
    {
        [XmlIgnore]
        private const string SERVER_NAME = "ServerName";
        [XmlIgnore]
        private const string INSTANCE_NAME = "InstanceName";
        [XmlIgnore]
        private const string SCHEMA_DATABASES = "Databases";
        [XmlIgnore]
        private const string DATABASE_NAME = "Database_name";
        [XmlIgnore]
        private const string INDEX_ID = "index_id";
        [XmlIgnore]
        private const string OBJECT_ID = "object_id";
        [XmlIgnore]
        private const string NAME = "name";
        [XmlIgnore]
        private const string AVG_FRAG = "Avg_Fragmentation_In_Percent";
        [XmlIgnore]
        private const string TABLE_NAME = "tableName";
        [XmlIgnore]
        private const string SCHEMA_NAME = "schemaName";
        /// <summary>
        /// Reads fragmentation for every index of the current database (db_id()), joined to its
        /// index and table names. Unnamed indexes (heaps) are left out, and rows come highest
        /// fragmentation first. {0} is the integer threshold; for example, GetIndices(30) keeps
        /// rows at 30 percent or more.
        /// </summary>
        [XmlIgnore]
        private const string SQL_INDICES = @"SELECT A.object_id, A.index_id, B.[name], Avg_Fragmentation_In_Percent, C.[name] as tableName, SCHEMA_NAME(C.schema_id) as schemaName 
                                        FROM sys.dm_db_index_physical_stats (db_id(), NULL,NULL, NULL, NULL) AS A 
                                        JOIN sys.indexes B WITH(NOLOCK) ON A.Object_id = B.Object_id 
                                            AND A.Index_id = B.Index_id 
                                        JOIN sys.Tables C WITH(NOLOCK) ON B.Object_id = C.Object_id
                                        WHERE Avg_Fragmentation_In_Percent >= {0}
                                        AND B.[name] IS NOT NULL
                                        order by Avg_Fragmentation_In_Percent desc";
        /// <summary>
        /// {0} is the index, {1} the table and {2} the schema, giving [schema].[table]. Callers
        /// pass each name through EscapeIdentifier first.
        /// </summary>
        [XmlIgnore]
        private const string SQL_REORGANISE = "ALTER INDEX [{0}] ON [{2}].[{1}] REORGANIZE";
        [XmlIgnore]
        private const string SQL_REBUILD = "ALTER INDEX [{0}] ON [{2}].[{1}] REBUILD";

        /// <summary>
        /// Overwritten by each read of SQLServerName or SQLDatabaseName, so it carries no state
        /// between calls.
        /// </summary>
        [XmlIgnore]
        private SqlConnectionStringBuilder sqlConnBuilder;
        [XmlIgnore]
        public string ConnectionString { get; set; }
        // Saved without the password.
        [XmlAttribute("ConnectionString", DataType = "string")]
        public string SavedConnectionString
        {
            get
            {
                SqlConnectionStringBuilder builder = GetSqlConnectionStringBuilder();
                // The password is removed only from a fresh copy. ConnectionString keeps it, so
                // the live object can still connect while the XML does not hold it.
                builder.Remove("Password");
                return builder.ConnectionString;
            }
            set
            {
                // Reading XML restores the whole connection string here, minus the password, so a
                // reloaded entry has no password.
                ConnectionString = value;
            }
        }

        public static List<string> GetSqlInstances()
        {
            List<string> instances = new List<string>();
            SqlDataSourceEnumerator instance = SqlDataSourceEnumerator.Instance;
            DataTable table = instance.GetDataSources();
            foreach (DataRow row in table.Rows)
            {
                // Produces server or server\instance. For example, ServerName HOST with
                // InstanceName SQLEXPRESS gives HOST\SQLEXPRESS, and an empty instance gives just
                // HOST.
                instances.Add(row[SERVER_NAME] + (String.IsNullOrEmpty(row[INSTANCE_NAME].ToString()) ? "" : @"\" + row[INSTANCE_NAME]));
            }
            return instances;
        }

        public static List<string> GetSQLDatabase(string sqlInstance, bool integratedSecurity, string userName, string password)
        {
            List<string> databases = new List<string>();
            SqlConnectionStringBuilder connBuilder = new SqlConnectionStringBuilder();
            connBuilder.DataSource = sqlInstance;
            connBuilder.IntegratedSecurity = integratedSecurity;
            connBuilder.UserID = userName;
            connBuilder.Password = password;
            string connString = connBuilder.ConnectionString;
            using (SqlConnection sqlConn = new SqlConnection(connString))
            {
                // No initial catalog is set, so the login's default database is used. A failed
                // open throws to the caller.
                sqlConn.Open();
                // The Databases schema collection lists each database on the server in its
                // Database_name column.
                DataTable dt = sqlConn.GetSchema(SCHEMA_DATABASES);
                foreach (DataRow row in dt.Rows)
                {
                    databases.Add(row[DATABASE_NAME].ToString());
                }
            }
            return databases;
        }

        public bool CanConnect(
            string sqlInstance, bool integratedSecurity,
            string userName, string password,
            string databaseName, int timeout, bool throwException, out Exception exception, out string connectionString)
        {
            bool canConnect = false;
            connectionString = "";
            exception = null;
            SqlConnectionStringBuilder connBuilder = new SqlConnectionStringBuilder();
            connBuilder.DataSource = sqlInstance;
            connBuilder.IntegratedSecurity = integratedSecurity;
            connBuilder.UserID = userName;
            connBuilder.Password = password;
            connBuilder.InitialCatalog = databaseName;
            connBuilder.ConnectTimeout = timeout;
            try
            {
                // The connection is opened only to test the login and is closed again at the end
                // of the using block.
                using (SqlConnection sqlConn = new SqlConnection(connBuilder.ConnectionString))
                {
                    sqlConn.Open();
                    connectionString = connBuilder.ConnectionString;
                    // ConnectionString changes only when Open succeeds. On failure the previous
                    // value stays and the out string is empty.
                    ConnectionString = connectionString;
                    canConnect = true;
                }
            }
            catch (Exception ex)
            {
                exception = ex;
                // When throwException is false, the error is returned through exception and the
                // method returns false.
                if (throwException)
                {
                    throw ex;
                }
            }
            return canConnect;
        }

        [XmlIgnore]
        public string DisplaySQLConn { 
            get
            {
                // Empty unless both names parse out of ConnectionString; for example, server srv1
                // and database Sales give "srv1 - Sales".
                if (!String.IsNullOrEmpty(SQLDatabaseName) && !String.IsNullOrEmpty(SQLServerName))
                {
                    return SQLServerName + " - " + SQLDatabaseName;
                } else {
                    return "";
                }
            }
            private set
            {
                
            }
        }

        /// <summary>
        /// Written to XML as an attribute, with the empty setter letting XmlSerializer include it.
        /// On reading, the value is discarded, and the name comes from parsing ConnectionString, so
        /// it always matches that string.
        /// </summary>
        [XmlAttribute]
        public string SQLServerName { 
            get
            {
                sqlConnBuilder = new SqlConnectionStringBuilder(ConnectionString);
                return sqlConnBuilder.DataSource;
            }
            set
            {
                
            }
        }

        /// <summary>
        /// Follows the same pattern as SQLServerName, taken from the Initial Catalog part.
        /// </summary>
        [XmlAttribute]
        public string SQLDatabaseName { 
        
            get
            {
                sqlConnBuilder = new SqlConnectionStringBuilder(ConnectionString);
                return sqlConnBuilder.InitialCatalog;
            }
            set
            {

            }
        }

        public SqlConnectionStringBuilder GetSqlConnectionStringBuilder()
        {
            return new SqlConnectionStringBuilder(ConnectionString);
        }

        public List<IndexInfo> GetIndices()
        {
            // A threshold of 0 returns every named index in the database.
            return GetIndices(0);
        }

        public List<IndexInfo> GetIndices(int fragPct)
        {
            List<IndexInfo> list = new List<IndexInfo>();
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                conn.Open();
                SqlCommand cmd = conn.CreateCommand();
                // fragPct is an int, so the formatted text can only be a number.
                cmd.CommandText = String.Format(SQL_INDICES, fragPct);
                SqlDataReader rdr = cmd.ExecuteReader();
                while (rdr.Read())
                {
                    string name = rdr.GetString(rdr.GetOrdinal(NAME));
                    string tableName = rdr.GetString(rdr.GetOrdinal(TABLE_NAME));
                    int indexId = rdr.GetInt32(rdr.GetOrdinal(INDEX_ID));
                    int objectId = rdr.GetInt32(rdr.GetOrdinal(OBJECT_ID));
                    // The fragmentation column is read as a double and stored as a decimal in
                    // IndexInfo.
                    double avgFragPct = rdr.GetDouble(rdr.GetOrdinal(AVG_FRAG));
                    string schemaName = rdr.GetString(rdr.GetOrdinal(SCHEMA_NAME));
                    // SchemaName is set through the initializer because the IndexInfo constructor
                    // does not take it.
                    list.Add(new IndexInfo(objectId, tableName, indexId, name, (decimal)avgFragPct) { SchemaName = schemaName });
                }
            }
            return list;
        }

        public void ReorganiseIndex(IndexInfo indexInfo)
        {
            // The statement names only the schema and table, so it acts on the database named in
            // ConnectionString.
            string sql = String.Format(SQL_REORGANISE, EscapeIdentifier(indexInfo.Name), EscapeIdentifier(indexInfo.TableName), EscapeIdentifier(indexInfo.SchemaName));
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                conn.Open();
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }

        public void ReBuildIndex(IndexInfo indexInfo)
        {
            string sql = String.Format(SQL_REBUILD, EscapeIdentifier(indexInfo.Name), EscapeIdentifier(indexInfo.TableName), EscapeIdentifier(indexInfo.SchemaName));
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                conn.Open();
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }

        private static string EscapeIdentifier(string identifier)
        {
            // Doubling ] keeps a name inside its brackets; for example, a]b becomes a]]b and is
            // written as [a]]b].
            return identifier == null ? null : identifier.Replace("]", "]]");
        }

        #region IComparable
        /// <summary>
        /// Returns 0 for the same server and database and -1 otherwise, so it acts as an equality
        /// test, not an ordering. User and password are not compared.
        /// </summary>
        public int CompareTo(SQLList other)
        {
            if ((this.SQLServerName == other.SQLServerName)
                && (this.SQLDatabaseName == other.SQLDatabaseName))
            {
                return 0;
            } else {
                return -1;
            }
        }
        #endregion IComparable
    }
}
