/*
 * Starts two SqlServer instances, MSSQLSERVER and TESTSQL, on loopback from one data file, and
 * checks discovery, database listing, connecting, index listing and index maintenance through
 * SQLList. The server is started once for the class. Only the last test changes anything, and only
 * in the Fixing database.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using RalreVan.SQLLibrary.Stubs;
using Xunit;

namespace RalreVan.SQLLibrary.Tests
{
    // Against the SQL Server stand-in, a database for each test.
    public class SQLListServerTests
    {
        private const string USER = "indexer";
        /// <summary>
        /// The ";" and "'" in the password must be escaped in the connection string, or a raw ";"
        /// would end the value early.
        /// </summary>
        private const string PASSWORD = "p;w'd";
        private static readonly SqlServer SERVER = StartServer();
        private static readonly string ADDRESS = "localhost," + SERVER.Port;
        private Exception exception;
        private string connectionString;

        private static SqlServer StartServer()
        {
            Environment.SetEnvironmentVariable("SQLBROWSER_ADDRESS", "127.255.255.255");
            string data = Path.GetTempFileName();
            File.WriteAllLines(data, new[] { "Listing dbo Orders PK 45.5", "Listing dbo Orders IX 12", "Listing dbo Clients PK 30", "Fixing s T odd]name 60", "Fixing s T IX 20", "Fixing s T Keep 10" });
            // The default instance is listed with a blank name, giving "localhost", beside
            // "localhost\TESTSQL"; only the TESTSQL port is used for connecting.
            new SqlServer(data, 0, "MSSQLSERVER", USER, PASSWORD);
            return new SqlServer(data, 0, "TESTSQL", USER, PASSWORD);
        }

        private SQLList Connect(string database)
        {
            SQLList sqlList = new SQLList();
            Assert.True(sqlList.CanConnect(ADDRESS, false, USER, PASSWORD, database, 5, false, out exception, out connectionString));
            return sqlList;
        }

        [Fact]
        public void FindsTheInstanceAndListsItsDatabases()
        {
            Assert.Equal(new[] { "localhost", "localhost\\TESTSQL" }, SQLList.GetSqlInstances());
            // master comes first, then the databases in data-file order.
            Assert.Equal(new[] { "master", "Listing", "Fixing" }, SQLList.GetSQLDatabase("localhost\\TESTSQL", false, USER, PASSWORD));
        }

        [Fact]
        public void CanConnectAdoptsOnlyAWorkingConnection()
        {
            SQLList sqlList = Connect("Listing");
            Assert.Equal(ADDRESS + " - Listing", sqlList.DisplaySQLConn);
            Assert.False(sqlList.CanConnect(ADDRESS, false, USER, "wrong", "Listing", 5, false, out exception, out connectionString));
            Assert.IsType<SqlException>(exception);
            Assert.Equal("", connectionString);
            Assert.Throws<SqlException>(() => sqlList.CanConnect(ADDRESS, false, USER, "wrong", "Listing", 5, true, out exception, out connectionString));
            Assert.False(sqlList.CanConnect(ADDRESS, false, USER, PASSWORD, "Missing", 5, false, out exception, out connectionString));
            Assert.Equal("Listing", sqlList.SQLDatabaseName);
        }

        [Fact]
        public void GetIndicesListsThoseAtOrAboveTheThresholdHighestFirst()
        {
            SQLList sqlList = Connect("Listing");
            List<IndexInfo> indices = sqlList.GetIndices(30);
            // At a threshold of 30, 45.5 and 30 are kept because the test is "at or above", while
            // 12 is dropped.
            Assert.Equal(new[] { "1 1 Orders PK", "2 1 Clients PK" }, indices.Select(i => String.Join(" ", i.ObjectId, i.IndexId, i.TableName, i.Name)));
            Assert.Equal(new[] { 45.5m, 30m }, indices.Select(i => i.AvgFragPct));
            // Without an argument, all three of Listing's indexes are returned.
            Assert.Equal(3, sqlList.GetIndices().Count);
        }

        [Fact]
        public void ReorganiseAndRebuildBringOnlyThatIndexToZero()
        {
            SQLList sqlList = Connect("Fixing");
            List<IndexInfo> indices = sqlList.GetIndices(20);
            sqlList.ReBuildIndex(indices[0]);
            sqlList.ReorganiseIndex(indices[1]);
            // Threshold 20 gives odd]name (60), then IX (20). After both are brought to 0, only
            // Keep (10) remains at or above 1. odd]name also checks that the "]" in a name is
            // escaped.
            Assert.Equal(new[] { "Keep" }, sqlList.GetIndices(1).Select(i => i.Name));
        }
    }
}
