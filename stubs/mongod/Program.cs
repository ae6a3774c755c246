// Stand-in MongoDB server for the tests and the README example: answers MongoDB.Driver 2.30 from
// documents kept in memory. Usage: mongod [port], 27017 by default.
using System.Net;
using System.Net.Sockets;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;

#pragma warning disable CS0618 // V3 keeps Guids as they came
// Keeps each collection as a list in memory and, unlike a MongoDB server, answers only seven
// commands and matches filters by plain equality of top-level fields.
BsonDefaults.GuidRepresentationMode = GuidRepresentationMode.V3;
var stores = new Dictionary<string, List<BsonDocument>>();
var listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 27017);
listener.Start();
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => Serve(client.GetStream())).Start();
}

void Serve(NetworkStream stream)
{
    var reader = new BsonStreamAdapter(stream);
    try
    {
        while (true)
        {
            int length = reader.ReadInt32(), requestId = reader.ReadInt32();
            reader.ReadInt32();
            var opCode = reader.ReadInt32();
            var body = new BsonStreamAdapter(new MemoryStream(reader.ReadBytes(length - 16)));
            body.ReadInt32();
            var output = new MemoryStream();
            var writer = new BinaryWriter(output);
            writer.Write(new byte[8]);
            writer.Write(requestId);
            if (opCode == 2004)
            {
                // The OP_QUERY handshake, answered with OP_REPLY.
                body.SkipCString();
                body.ReadInt64();
                writer.Write(1);
                writer.Write(new byte[16]);
                writer.Write(1);
            }
            else
            {
                writer.Write(2013);
                writer.Write(new byte[5]);
                body.ReadByte();
            }
            var command = ReadDocument(body);
            while (body.Position < body.Length)
            {
                // A kind 1 section: size, name, documents.
                body.ReadByte();
                var end = body.Position + body.ReadInt32();
                var name = body.ReadCString(Utf8Encodings.Strict);
                var documents = new BsonArray();
                while (body.Position < end) documents.Add(ReadDocument(body));
                command[name] = documents;
            }
            lock (stores) writer.Write(Run(command).ToBson());
            writer.Seek(0, SeekOrigin.Begin);
            writer.Write((int)output.Length);
            stream.Write(output.ToArray());
        }
    }
    catch (IOException)
    {
    }
}

BsonDocument ReadDocument(Stream body) => BsonSerializer.Deserialize<BsonDocument>(new BsonBinaryReader(body));

bool Matches(BsonDocument document, BsonValue filter) =>
    filter.AsBsonDocument.All(f => document.TryGetValue(f.Name, out var value) && value.Equals(f.Value));

BsonDocument Run(BsonDocument command)
{
    var name = command.GetElement(0).Name;
    var key = command.GetValue("$db", "admin") + "." + command[0];
    if (!stores.TryGetValue(key, out var store)) stores[key] = store = [];
    switch (name)
    {
        case "hello":
        case "isMaster":
            return new BsonDocument { { "ismaster", true }, { "isWritablePrimary", true }, { "helloOk", true },
                { "maxWireVersion", 21 }, { "ok", 1 } };
        case "insert":
            store.AddRange(command["documents"].AsBsonArray.Cast<BsonDocument>());
            return new BsonDocument { { "n", command["documents"].AsBsonArray.Count }, { "ok", 1 } };
        case "find":
        case "aggregate":
            // Unlike MongoDB, only $match stages apply, find ignores sort and limit, and all
            // results come back in one batch.
            var filters = name == "find"
                ? [command.GetValue("filter", new BsonDocument())]
                : command["pipeline"].AsBsonArray.Where(s => s.AsBsonDocument.Contains("$match")).Select(s => s["$match"]);
            var found = store.Where(d => filters.All(f => Matches(d, f)));
            return new BsonDocument { { "cursor", new BsonDocument { { "firstBatch", new BsonArray(found) },
                { "id", 0L }, { "ns", key } } }, { "ok", 1 } };
        case "update":
        case "delete":
            var n = 0;
            // Only $set is applied, and the multi flag and a delete limit of 0, which make MongoDB
            // touch every match, are ignored.
            foreach (var entry in command[name + "s"].AsBsonArray)
            {
                // UpdateOne and DeleteOne: the first match alone.
                foreach (var document in store.Where(d => Matches(d, entry["q"])).Take(1).ToList())
                {
                    if (name == "delete") store.Remove(document);
                    else document.Merge(entry["u"]["$set"].AsBsonDocument, true);
                    n++;
                }
            }
            return new BsonDocument { { "n", n }, { "ok", 1 } };
        default:
            return new BsonDocument { { "ok", 0 }, { "errmsg", "no such command: " + name }, { "code", 59 } };
    }
}
