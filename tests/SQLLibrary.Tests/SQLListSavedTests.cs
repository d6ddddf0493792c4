/*
 * Tests SQLListSaved's save, load, lookup and delete with connection strings built by Connection.
 * Each test starts from an emptied STORE_FILE in the user's isolated store.
 */
using System;
using System.IO.IsolatedStorage;
using Xunit;

namespace RalreVan.SQLLibrary.Tests
{
    // Each test starts with no saved connections; the user's own file is put back afterwards.
    public class SQLListSavedTests : IDisposable
    {
        private const string STORE_FILE = "SQLIndexer_SavedConnections.xml";
        private const string USER_FILE = "SQLIndexer_SavedConnections.user.xml";
        private readonly IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForDomain();

        public SQLListSavedTests()
        {
            // The file is moved aside only when no USER_FILE exists yet, so a copy left by an
            // earlier interrupted run is not overwritten with test data.
            if (store.FileExists(STORE_FILE) && !store.FileExists(USER_FILE))
            {
                store.MoveFile(STORE_FILE, USER_FILE);
            }
            store.DeleteFile(STORE_FILE);
        }

        public void Dispose()
        {
            // Test data is removed first, so the user's file can be moved back under the same
            // name.
            store.DeleteFile(STORE_FILE);
            if (store.FileExists(USER_FILE))
            {
                store.MoveFile(USER_FILE, STORE_FILE);
            }
        }

        private static SQLList Connection(string database, string user)
        {
            return new SQLList { ConnectionString = String.Format("Data Source=srv\\INST;Initial Catalog={0};User ID={1};Password=pw", database, user) };
        }

        [Fact]
        public void SaveReplacesTheSameServerAndDatabaseAndLoads()
        {
            SQLListSaved.SaveSQLList(Connection("Sales", "first"));
            SQLListSaved.SaveSQLList(Connection("Stock", "first"));
            SQLListSaved.SaveSQLList(Connection("Sales", "second"));

            SQLListSaved loaded = SQLListSaved.Deserailize();
            Assert.Equal(2, loaded.ListSaved.Count);
            // The expected string has no Password, so saving must drop it. The save for Sales by
            // "second" must replace the first Sales entry in place at index 0, ahead of Stock.
            Assert.Equal("Data Source=srv\\INST;Initial Catalog=Sales;User ID=second", loaded.ListSaved[0].ConnectionString);
            Assert.Equal("srv\\INST - Stock", loaded.ListSaved[1].DisplaySQLConn);
        }

        [Fact]
        public void SavedConnectionIsFoundUntilDeleted()
        {
            SQLListSaved.SaveSQLList(Connection("Sales", "first"));
            SQLListSaved.SaveSQLList(Connection("Stock", "first"));
            // A match needs only the same server and database, so a different user still finds
            // Sales, while Orders on the same server does not.
            Assert.True(SQLListSaved.ContainsSQLList(Connection("Sales", "other")));
            Assert.False(SQLListSaved.ContainsSQLList(Connection("Orders", "first")));

            // Deleting with user "other" removes the entry saved for "first", leaving only Stock.
            SQLListSaved.DeleteSQLList(Connection("Sales", "other"));
            Assert.False(SQLListSaved.ContainsSQLList(Connection("Sales", "first")));
            Assert.Single(SQLListSaved.Deserailize().ListSaved);
        }

        [Fact]
        public void ConnectionWithoutDatabaseIsNotSaved()
        {
            // A connection string without an Initial Catalog is expected to leave the saved list
            // empty.
            SQLListSaved.SaveSQLList(new SQLList { ConnectionString = "Data Source=srv\\INST;User ID=first" });
            Assert.Empty(SQLListSaved.Deserailize().ListSaved);
        }
    }
}
