/*
 * Holds one DB-list entry's connection fields and turns them into driver handles: getMongoDatabase
 * builds a client from Host, Port and optional credentials, makeMongoConnection wraps that
 * database, and checkConnection pings it. getDBParams gives the fields without _id and Password,
 * and equality and hashing go by Id alone.
 */
using System;
using MongoDB.Bson;
using MongoDB.Driver;

namespace sqCore
{
    /// <summary>
    /// One database connection of the DB list, stored as a document of the DBList collection.
    /// For a Mongo DB, ServiceName is the database's name.
    /// </summary>
    public class sqDB
    {
        public ObjectId Id { get; set; }
        public string Name { get; set; }
        public string Host { get; set; }
        public string ServiceName { get; set; }
        public string DBType { get; set; }
        public string Port { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }

        public sqDB()
        {
        }

        public sqDB(string Name, string Host, string ServiceName, string Type, string Port, string UserName, string Password)
        {
            this.Name = Name;
            this.Host = Host;
            this.ServiceName = ServiceName;
            this.DBType = Type;
            this.Port = Port;
            this.UserName = UserName;
            this.Password = Password;
        }

        /// <summary>
        /// The driver's database for these fields; clients with the same settings share one
        /// cluster, so each job may ask for it anew.
        /// </summary>
        internal IMongoDatabase getMongoDatabase()
        {
            MongoClientSettings Settings = new MongoClientSettings();
            // A Port that is not a number throws here; checkConnection tests it with TryParse
            // before it gets this far.
            Settings.Server = new MongoServerAddress(this.Host, int.Parse(this.Port));
            // A call to an unreachable server fails after about three seconds instead of hanging.
            Settings.ServerSelectionTimeout = TimeSpan.FromSeconds(3);
            // Credentials are checked against ServiceName itself; an empty UserName connects
            // without any.
            if (!string.IsNullOrEmpty(this.UserName))
                Settings.Credential = MongoCredential.CreateCredential(this.ServiceName, this.UserName, this.Password);
            return new MongoClient(Settings).GetDatabase(this.ServiceName);
        }

        public MongoDatabase makeMongoConnection()
        {
            return new MongoDatabase(this.getMongoDatabase());
        }

        public bool checkConnection()
        {
            int PortNumber;
            // Only Mongo entries with a numeric port are tried; every other entry is reported as
            // not connected with no network call.
            if (this.DBType != "Mongo" || !int.TryParse(this.Port, out PortNumber))
                return false;
            try
            {
                this.getMongoDatabase().RunCommand<BsonDocument>(new BsonDocument("ping", 1));
                return true;
            }
            catch
            {
                return false;
            }
        }

        public BsonDocument getDBParams()
        {
            // Id is written as _id, so removing _id and Password leaves only the connection fields
            // that can be shown.
            BsonDocument DBParams = this.ToBsonDocument();
            DBParams.Remove("_id");
            DBParams.Remove("Password");
            return DBParams;
        }

        public override bool Equals(object obj)
        {
            // Other fields are ignored, so an edited copy still equals the stored entry;
            // GetHashCode also uses Id, keeping the two in step for sets and dictionaries.
            return obj is sqDB && ((sqDB)obj).Id == this.Id;
        }

        public override int GetHashCode()
        {
            return this.Id.GetHashCode();
        }
    }
}
