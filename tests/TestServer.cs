using System;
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
    }
}
