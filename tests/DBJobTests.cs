/*
 * These tests run the DBList and log jobs against a fresh Mongo database, the way MainWindow uses
 * them. Each test gets its own database from TestServer.NewDB, so lists hold only that test's
 * documents. A DB entry is added through sqMongoNonQueryJob, and loadDBList reads it back. Changes
 * and deletes are matched on _id. The logging tests set the static sqLogger.LogDB before writing,
 * then read the logs back through TestServer.Logs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Driver;
using sqCore;
using Xunit;

namespace SqlAServer.Tests
{
    public class DBJobTests
    {
        // As MainWindow.loadDBList reads the list.
        private static List<sqDB> loadDBList(sqDB SqlADB)
        {
            sqMongoQueryJob<sqDB> DBListQuery = new sqMongoQueryJob<sqDB>(SqlADB, "DBList");
            // A limit of 0 returns the whole DBList, which is how the tests below see every entry
            // they inserted.
            DBListQuery.executeJob(0, 0, null, sqHelpper.SortType.Descending);
            return DBListQuery.QueryResult.Params;
        }

        private static sqDB AddDB(sqDB SqlADB, string Name)
        {
            sqDB DB = TestServer.NewDB(Name);
            // The entry is inserted before it is returned, so the caller's copy carries the Id
            // that the insert gave it, and that Id can be used as a filter later.
            new sqMongoNonQueryJob(SqlADB, sqHelpper.MongoCommand.insert, "DBList", null, DB).executeJob<sqDB>();
            return DB;
        }

        [Fact]
        public void AddDB_ChecksTheConnection_StoresIt_AndTheListReadsItBackWithItsId()
        {
            sqDB SqlADB = TestServer.NewDB();
            sqDB DB = new sqDB("Sales", "localhost", "sales", "Mongo", TestServer.Port, "", "secret");
            // The target really exists on the test server, so a true result here shows that the
            // saved entry points at a reachable database.
            Assert.True(DB.checkConnection());

            new sqMongoNonQueryJob(SqlADB, sqHelpper.MongoCommand.insert, "DBList", null, DB).executeJob<sqDB>();

            sqDB Stored = Assert.Single(loadDBList(SqlADB));
            Assert.NotEqual(ObjectId.Empty, Stored.Id);
            // Stored.Id is checked against Empty above, so this equality shows that the insert
            // wrote the generated Id back into the caller's DB object.
            Assert.Equal(DB.Id, Stored.Id);
            Assert.Equal(new[] { "Sales", "localhost", "sales", "Mongo", TestServer.Port, "secret" },
                new[] { Stored.Name, Stored.Host, Stored.ServiceName, Stored.DBType, Stored.Port, Stored.Password });
            // IndexOf finds the original object in a freshly read list, which relies on sqDB
            // equality treating the read-back copy as equal to the inserted one.
            Assert.Equal(0, loadDBList(SqlADB).IndexOf(DB));
        }

        [Fact]
        public void ChangeDB_ReplacesOnlyTheDocumentWithItsId()
        {
            sqDB SqlADB = TestServer.NewDB();
            sqDB Old = AddDB(SqlADB, "Old");
            AddDB(SqlADB, "Other");
            sqDB New = new sqDB("Renamed", "127.0.0.1", "renamed", "Mongo", TestServer.Port, "", "");
            // Reusing Old's Id makes the _id filter below match Old's document, so the whole
            // document is replaced by New while the Id stays the same.
            New.Id = Old.Id;

            new sqMongoNonQueryJob(SqlADB, sqHelpper.MongoCommand.update, "DBList", new QueryDocument("_id", New.Id), New)
                .executeJob<sqDB>();

            List<sqDB> DBList = loadDBList(SqlADB);
            // The names are sorted here, so the assertion checks only which documents remain and
            // not the order the list returns them in.
            Assert.Equal(new[] { "Other", "Renamed" }, DBList.Select(DB => DB.Name).OrderBy(Name => Name));
            Assert.Equal("127.0.0.1", DBList.Single(DB => DB.Id == Old.Id).Host);
        }

        [Fact]
        public void RemoveDB_DeletesOnlyTheDocumentWithItsId()
        {
            sqDB SqlADB = TestServer.NewDB();
            sqDB Kept = AddDB(SqlADB, "Kept");
            sqDB Removed = AddDB(SqlADB, "Removed");

            new sqMongoNonQueryJob(SqlADB, sqHelpper.MongoCommand.delete, "DBList", new QueryDocument("_id", Removed.Id))
                .executeJob<sqDB>();

            Assert.Equal(Kept.Id, Assert.Single(loadDBList(SqlADB)).Id);
        }

        [Fact]
        public void CheckConnection_IsFalse_ForAnEmptyPort_AnUnknownType_AndNothingListening()
        {
            // Binding to port 0 lets the OS choose a free port; stopping the listener at once
            // leaves a port where nothing is listening.
            TcpListener Closed = new TcpListener(IPAddress.Loopback, 0);
            Closed.Start();
            string ClosedPort = ((IPEndPoint)Closed.LocalEndpoint).Port.ToString();
            Closed.Stop();

            // The three cases are an empty port, a type other than Mongo on a live port, and a
            // Mongo entry on the closed port.
            Assert.False(new sqDB("A", "localhost", "a", "Mongo", "", "", "").checkConnection());
            Assert.False(new sqDB("A", "localhost", "a", "Oracle", TestServer.Port, "", "").checkConnection());
            Assert.False(new sqDB("A", "localhost", "a", "Mongo", ClosedPort, "", "").checkConnection());
        }

        [Fact]
        public void TaskLogs_AreReadByTaskName_NewestFirst_AtMost100()
        {
            // LogDB is static, so each test points it at a fresh database and counts only its own
            // logs.
            sqLogger.LogDB = TestServer.NewDB();
            sqLogger.writeLog("oldest", "Export");
            // The pause gives "oldest" an earlier Time than the 100 runs. Of the 101 Export logs,
            // the newest-first read with a limit of 100 then drops exactly that one.
            Thread.Sleep(20);
            for (int i = 0; i < 100; i++)
                sqLogger.writeLog("run " + i, "Export", "file" + i);
            // This log has a different task name, so it must not show up when the Export logs are
            // read.
            sqLogger.writeLog("another task", "Import");

            List<sqLog> Logs = TestServer.Logs("Export");

            Assert.Equal(100, Logs.Count);
            Assert.All(Logs, Log => Assert.StartsWith("run ", Log.LogMessage));
            Assert.Equal(Logs.OrderByDescending(Log => Log.Time).Select(Log => Log.Time), Logs.Select(Log => Log.Time));
        }

        [Fact]
        public void DebugLog_IsWrittenOnlyInDebugMode()
        {
            sqLogger.LogDB = TestServer.NewDB();
            try
            {
                sqLogger.DebugMode = false;
                // The two calls are the same except for DebugMode, so only "shown" should reach
                // the Logs collection.
                sqLogger.writeLog("hidden", "Debug", null, null, 0, false, true);
                sqLogger.DebugMode = true;
                sqLogger.writeLog("shown", "Debug", null, null, 0, false, true);
            }
            finally
            {
                // DebugMode is static, so it is reset here even if a write throws; otherwise later
                // tests would run in debug mode.
                sqLogger.DebugMode = false;
            }

            Assert.Equal("shown", Assert.Single(TestServer.Logs("Debug")).LogMessage);
        }
    }
}
