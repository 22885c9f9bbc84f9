// Stand-in for the part of the legacy MongoDB driver API (package mongocsharpdriver, which no
// registry here serves) that SqlAServer uses: a database handle whose server can be asked for
// its state and disconnected. It hands on to MongoDB.Driver 3.x.
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Bson.Serialization.Serializers;
using MongoDB.Driver.Core.Clusters;

namespace MongoDB.Driver
{
    public enum MongoServerState { Disconnected, Connected }

    public class MongoServer
    {
        private readonly IMongoClient Client;
        private bool Released;

        public MongoServer(IMongoClient Client)
        {
            this.Client = Client;
        }

        public MongoServerState State
        {
            get
            {
                return !Released && Client.Cluster.Description.State == ClusterState.Connected
                    ? MongoServerState.Connected : MongoServerState.Disconnected;
            }
        }

        public void Disconnect()
        {
            if (Released)
                return;
            Released = true;
            Client.Dispose();
        }
    }

    public class MongoDatabase
    {
        public MongoServer Server { get; private set; }

        public MongoDatabase(IMongoDatabase Database)
        {
            Server = new MongoServer(Database.Client);
        }
    }

    [BsonSerializer(typeof(QueryDocumentSerializer))]
    public class QueryDocument : BsonDocument
    {
        public QueryDocument(string name, BsonValue value) : base(name, value)
        {
        }
    }

    /// <summary>
    /// Writes a QueryDocument as the document it is; without it the driver writes it as a list of elements.
    /// </summary>
    public class QueryDocumentSerializer : SerializerBase<QueryDocument>
    {
        public override void Serialize(BsonSerializationContext context, BsonSerializationArgs args, QueryDocument value)
        {
            BsonDocumentSerializer.Instance.Serialize(context, new BsonDocument(value.Elements));
        }
    }
}
