using System;
using System.Collections.Generic;
using MongoDB.Driver;
using MongodStub;
using sqCore;
using Xunit;

// sqLogger's settings are static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SqlAServer.Tests
{
    /// <summary>
    /// One mongod stand-in for the whole run, on a free loopback port; each test takes a database of its own.
    /// </summary>
    public static class TestServer
    {
        private static readonly Mongod Server = new Mongod(0);

        public static string Port
        {
            get { return Server.Port.ToString(); }
        }

        public static sqDB NewDB(string Name = "SqlADB")
        {
            return new sqDB(Name, "localhost", "db" + Guid.NewGuid().ToString("N"), "Mongo", Port, "", "");
        }

        // A task's logs in sqLogger.LogDB, as MainWindow.TaskGetLogs reads them.
        public static List<sqLog> Logs(string TaskName)
        {
            sqMongoQueryJob<sqLog> GetLogsQuery = new sqMongoQueryJob<sqLog>(sqLogger.LogDB, "Logs", new QueryDocument("TaskName", TaskName));
            GetLogsQuery.executeJob(100, 0, new string[] { "Time" }, sqHelpper.SortType.Descending);
            return GetLogsQuery.QueryResult.Params;
        }
    }
}
