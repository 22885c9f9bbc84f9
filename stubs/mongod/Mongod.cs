// Stand-in for MongoDB's server, mongod, which no registry here serves: `mongod --port N --dbpath DIR`.
// It listens on 127.0.0.1 only and does the real work for what sqCore sends through MongoDB.Driver:
// OP_QUERY (answered with OP_REPLY) and OP_MSG, and the commands hello/isMaster, ping, find (equality
// on top-level fields, sort, skip, limit, one batch), insert, update (replacement) and delete; any
// other command gets "no such command". With --dbpath each collection is saved to
// DIR/<database>.<collection>.bson after every write and loaded again at start.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace MongodStub
{
    public class Mongod
    {
        private const int OpReply = 1, OpQuery = 2004, OpMsg = 2013;
        private readonly TcpListener Listener;
        private readonly string DBPath;
        private readonly Dictionary<string, List<BsonDocument>> Collections = new Dictionary<string, List<BsonDocument>>();
        private int LastId;

        public int Port => ((IPEndPoint)Listener.LocalEndpoint).Port;

        public static void Main(string[] args)
        {
            int port = 27017;
            string dbPath = null;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--port")
                    port = int.Parse(args[i + 1]);
                if (args[i] == "--dbpath")
                    dbPath = args[i + 1];
            }
            Mongod server = new Mongod(port, dbPath);
            Console.WriteLine("mongod stand-in listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Starts listening at once; port 0 takes a free port.</summary>
        public Mongod(int port, string dbPath = null)
        {
            DBPath = dbPath;
            if (dbPath != null)
            {
                Directory.CreateDirectory(dbPath);
                foreach (string file in Directory.GetFiles(dbPath, "*.bson"))
                {
                    byte[] bytes = File.ReadAllBytes(file);
                    Collections[Path.GetFileNameWithoutExtension(file)] = ReadDocuments(bytes, 0, bytes.Length);
                }
            }
            Listener = new TcpListener(IPAddress.Loopback, port);
            Listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Stop() => Listener.Stop();

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = Listener.AcceptTcpClient();
                    client.NoDelay = true;
                    int connectionId = Interlocked.Increment(ref LastId);
                    new Thread(() => Serve(client, connectionId)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // Stop() ends the loop.
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Serve(TcpClient client, int connectionId)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    byte[] header = new byte[16];
                    while (ReadFully(stream, header))
                    {
                        byte[] body = new byte[BitConverter.ToInt32(header, 0) - 16];
                        int opCode = BitConverter.ToInt32(header, 12);
                        if (!ReadFully(stream, body) || (opCode != OpMsg && opCode != OpQuery))
                            return;
                        BsonDocument reply;
                        try
                        {
                            reply = Run(opCode == OpMsg ? ReadMsg(body) : ReadQuery(body), connectionId);
                        }
                        catch (Exception e)
                        {
                            // Every failure becomes code 2, BadValue, with the exception's
                            // message, whereas mongod gives a code for the actual error.
                            reply = new BsonDocument { { "ok", 0 }, { "errmsg", e.Message }, { "code", 2 }, { "codeName", "BadValue" } };
                        }
                        // OP_REPLY: flags, cursor id, starting from, number returned (1); OP_MSG: flags, section kind 0.
                        byte[] prefix = new byte[opCode == OpMsg ? 5 : 20];
                        if (opCode == OpQuery)
                            prefix[16] = 1;
                        byte[] document = reply.ToBson();
                        MemoryStream message = new MemoryStream();
                        BinaryWriter writer = new BinaryWriter(message);
                        writer.Write(16 + prefix.Length + document.Length);
                        writer.Write(Interlocked.Increment(ref LastId));
                        writer.Write(BitConverter.ToInt32(header, 4));
                        writer.Write(opCode == OpMsg ? OpMsg : OpReply);
                        writer.Write(prefix);
                        writer.Write(document);
                        stream.Write(message.ToArray());
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
                if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0)
                    return false;
            return true;
        }

        private static List<BsonDocument> ReadDocuments(byte[] bytes, int offset, int end)
        {
            List<BsonDocument> documents = new List<BsonDocument>();
            for (int length; offset < end; offset += length)
            {
                length = BitConverter.ToInt32(bytes, offset);
                documents.Add(BsonSerializer.Deserialize<BsonDocument>(new MemoryStream(bytes, offset, length)));
            }
            return documents;
        }

        /// <summary>OP_QUERY on "db.$cmd": flags, collection name, skip, number to return, command.</summary>
        private static BsonDocument ReadQuery(byte[] body)
        {
            int nameEnd = Array.IndexOf(body, (byte)0, 4);
            string fullName = System.Text.Encoding.UTF8.GetString(body, 4, nameEnd - 4);
            BsonDocument command = ReadDocuments(body, nameEnd + 9, nameEnd + 9 + BitConverter.ToInt32(body, nameEnd + 9))[0];
            if (command.Contains("$query"))
                command = command["$query"].AsBsonDocument;
            command["$db"] = fullName.Substring(0, fullName.IndexOf('.'));
            return command;
        }

        /// <summary>OP_MSG: flags, then sections: kind 0 is the command, kind 1 a named sequence of documents.</summary>
        private static BsonDocument ReadMsg(byte[] body)
        {
            BsonDocument command = null;
            List<BsonElement> sequences = new List<BsonElement>();
            int end = body.Length - ((BitConverter.ToUInt32(body, 0) & 1) != 0 ? 4 : 0);
            for (int offset = 4; offset < end;)
            {
                int length = BitConverter.ToInt32(body, offset + 1);
                if (body[offset] == 0)
                    command = ReadDocuments(body, offset + 1, offset + 1 + length)[0];
                else
                {
                    int nameEnd = Array.IndexOf(body, (byte)0, offset + 5);
                    string name = System.Text.Encoding.UTF8.GetString(body, offset + 5, nameEnd - offset - 5);
                    sequences.Add(new BsonElement(name, new BsonArray(ReadDocuments(body, nameEnd + 1, offset + 1 + length))));
                }
                offset += 1 + length;
            }
            foreach (BsonElement sequence in sequences)
                command[sequence.Name] = sequence.Value;
            return command;
        }

        private BsonDocument Run(BsonDocument command, int connectionId)
        {
            string name = command.GetElement(0).Name;
            string ns = command["$db"].AsString + "." + command[0];
            switch (name.ToLowerInvariant())
            {
                case "hello":
                case "ismaster":
                    return new BsonDocument
                    {
                        { "helloOk", true }, { "ismaster", true }, { "isWritablePrimary", true },
                        { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "maxMessageSizeBytes", 48000000 },
                        { "maxWriteBatchSize", 100000 }, { "localTime", DateTime.UtcNow },
                        { "connectionId", connectionId }, { "minWireVersion", 0 }, { "maxWireVersion", 17 },
                        { "readOnly", false }, { "ok", 1 }
                    };
                case "ping":
                    return new BsonDocument("ok", 1);
                case "find":
                    return new BsonDocument
                    {
                        { "cursor", new BsonDocument { { "firstBatch", new BsonArray(Find(ns, command)) }, { "id", 0L }, { "ns", ns } } },
                        { "ok", 1 }
                    };
                case "insert":
                case "update":
                case "delete":
                    lock (Collections)
                    {
                        if (!Collections.TryGetValue(ns, out List<BsonDocument> documents))
                            Collections[ns] = documents = new List<BsonDocument>();
                        int n = Write(name, documents, command);
                        Save(ns, documents);
                        return new BsonDocument { { "n", n }, { "nModified", n }, { "ok", 1 } };
                    }
                // Authentication commands also end here, so a client given credentials cannot log
                // in, unlike with mongod.
                default:
                    return new BsonDocument
                    {
                        { "ok", 0 }, { "errmsg", "no such command: '" + name + "'" }, { "code", 59 }, { "codeName", "CommandNotFound" }
                    };
            }
        }

        private static bool Matches(BsonDocument document, BsonDocument filter)
        {
            // Only exact equality of top-level fields is tested; query operators and dotted paths,
            // which mongod evaluates, are compared as plain values.
            return filter.All(e => document.GetValue(e.Name, BsonNull.Value).Equals(e.Value));
        }

        private List<BsonDocument> Find(string ns, BsonDocument command)
        {
            BsonDocument filter = command.GetValue("filter", new BsonDocument()).AsBsonDocument;
            BsonDocument sort = command.GetValue("sort", new BsonDocument()).AsBsonDocument;
            IEnumerable<BsonDocument> found;
            lock (Collections)
                found = Collections.TryGetValue(ns, out List<BsonDocument> documents)
                    ? documents.Where(d => Matches(d, filter)).ToList() : new List<BsonDocument>();
            found = found.OrderBy(d => d, Comparer<BsonDocument>.Create((a, b) =>
                sort.Select(key => a.GetValue(key.Name, BsonNull.Value).CompareTo(b.GetValue(key.Name, BsonNull.Value)) * key.Value.ToInt32())
                    .FirstOrDefault(c => c != 0)));
            found = found.Skip(command.GetValue("skip", 0).ToInt32());
            int limit = Math.Abs(command.GetValue("limit", 0).ToInt32());
            return (limit > 0 ? found.Take(limit) : found).ToList();
        }

        /// <summary>Applies an insert, update (replacement) or delete; returns how many documents it touched.</summary>
        private static int Write(string name, List<BsonDocument> documents, BsonDocument command)
        {
            int n = 0;
            if (name == "insert")
                foreach (BsonDocument document in command["documents"].AsBsonArray.Cast<BsonDocument>())
                {
                    if (!document.Contains("_id"))
                        document.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
                    documents.Add(document);
                    n++;
                }
            if (name == "update")
                foreach (BsonDocument update in command["updates"].AsBsonArray.Cast<BsonDocument>())
                {
                    int index = documents.FindIndex(d => Matches(d, update["q"].AsBsonDocument));
                    if (index < 0)
                        continue;
                    // u is always stored whole, keeping the old _id; update operators and upsert,
                    // which mongod applies, are not handled, and an unmatched q changes nothing.
                    BsonDocument replacement = update["u"].AsBsonDocument;
                    replacement.Remove("_id");
                    replacement.InsertAt(0, new BsonElement("_id", documents[index]["_id"]));
                    documents[index] = replacement;
                    n++;
                }
            if (name == "delete")
                foreach (BsonDocument delete in command["deletes"].AsBsonArray.Cast<BsonDocument>())
                {
                    // limit 1 removes the first match only, 0 every match.
                    List<BsonDocument> matching = documents.Where(d => Matches(d, delete["q"].AsBsonDocument))
                        .Take(delete.GetValue("limit", 0).ToInt32() == 1 ? 1 : int.MaxValue).ToList();
                    matching.ForEach(d => documents.Remove(d));
                    n += matching.Count;
                }
            return n;
        }

        private void Save(string ns, List<BsonDocument> documents)
        {
            if (DBPath == null)
                return;
            // Every write rewrites the collection's whole file.
            using (FileStream file = File.Create(Path.Combine(DBPath, ns + ".bson")))
                foreach (BsonDocument document in documents)
                    file.Write(document.ToBson());
        }
    }
}
