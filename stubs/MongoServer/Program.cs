// Stand-in for a MongoDB server, which can't be had on these machines: a plain wire-protocol
// server on 127.0.0.1 that answers what MongoDB.Driver 2.30 sends for this project's calls,
// keeping databases and collections in memory while it runs. It is no database engine: only the
// commands, query operators and aggregation stages that the code and a caller's LINQ on its
// queryables use are known; anything else is answered with ok: 0 and an errmsg naming it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace MongoServer
{
    /// <summary>
    /// Reads each framed request from a client connection on its own thread and parses OP_QUERY or
    /// OP_MSG into one command document. It runs that command under a single lock against the
    /// shared in-memory collections and writes a reply framed with the request's id.
    /// </summary>
    public static class Program
    {
        private const int OpReply = 1, OpQuery = 2004, OpMsg = 2013;
        private static readonly Dictionary<string, List<BsonDocument>> Collections = new Dictionary<string, List<BsonDocument>>();
        private static readonly object Lock = new object();
        private static int _lastRequestId;

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 27017;
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("MongoDB stand-in listening on 127.0.0.1:" + port);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                var reader = new BinaryReader(stream);
                var writer = new BinaryWriter(stream);
                try
                {
                    while (true)
                    {
                        int length = reader.ReadInt32();
                        int requestId = reader.ReadInt32();
                        reader.ReadInt32();
                        int opCode = reader.ReadInt32();
                        var message = new MemoryStream(reader.ReadBytes(length - 16));
                        var body = new BinaryReader(message);
                        if (opCode == OpQuery)
                        {
                            body.ReadInt32();
                            string ns = ReadCString(body);
                            body.ReadInt64();
                            var reply = Run(ReadDocument(body), ns.Substring(0, ns.IndexOf('.')));
                            Send(writer, requestId, OpReply, w =>
                            {
                                w.Write(0);
                                w.Write(0L);
                                w.Write(0);
                                w.Write(1);
                                w.Write(reply.ToBson());
                            });
                        }
                        else if (opCode == OpMsg)
                        {
                            int flags = body.ReadInt32();
                            // With the checksum flag set, the trailing four bytes are skipped and
                            // never verified, whereas MongoDB checks them.
                            long end = message.Length - ((flags & 1) != 0 ? 4 : 0);
                            BsonDocument command = null;
                            while (message.Position < end)
                            {
                                if (body.ReadByte() == 0)
                                {
                                    command = ReadDocument(body);
                                    continue;
                                }
                                long sectionEnd = message.Position + body.ReadInt32();
                                string name = ReadCString(body);
                                var documents = new BsonArray();
                                while (message.Position < sectionEnd)
                                    documents.Add(ReadDocument(body));
                                command[name] = documents;
                            }
                            var reply = Run(command, command.GetValue("$db", "admin").AsString);
                            if ((flags & 2) == 0)
                                Send(writer, requestId, OpMsg, w =>
                                {
                                    w.Write(0);
                                    w.Write((byte)0);
                                    w.Write(reply.ToBson());
                                });
                        }
                        else
                            throw new InvalidDataException("Unknown opCode " + opCode);
                    }
                }
                catch (EndOfStreamException) { }
                catch (IOException) { }
            }
        }

        private static void Send(BinaryWriter writer, int responseTo, int opCode, Action<BinaryWriter> writeBody)
        {
            var body = new MemoryStream();
            writeBody(new BinaryWriter(body));
            writer.Write((int)body.Length + 16);
            writer.Write(Interlocked.Increment(ref _lastRequestId));
            writer.Write(responseTo);
            writer.Write(opCode);
            body.WriteTo(writer.BaseStream);
            writer.Flush();
        }

        private static string ReadCString(BinaryReader reader)
        {
            var bytes = new List<byte>();
            for (byte b = reader.ReadByte(); b != 0; b = reader.ReadByte())
                bytes.Add(b);
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        private static BsonDocument ReadDocument(BinaryReader reader)
        {
            int size = reader.ReadInt32();
            reader.BaseStream.Position -= 4;
            return BsonSerializer.Deserialize<BsonDocument>(reader.ReadBytes(size));
        }

        private static BsonDocument Run(BsonDocument command, string db)
        {
            string name = command.GetElement(0).Name;
            try
            {
                lock (Lock)
                    return Dispatch(command, name, db);
            }
            catch (Exception ex)
            {
                // Every failure is reported with code 2 and the exception text, not the specific
                // error code MongoDB would give.
                return new BsonDocument { { "ok", 0.0 }, { "errmsg", name + ": " + ex.Message }, { "code", 2 } };
            }
        }

        private static List<BsonDocument> Collection(string db, BsonDocument command, string name)
        {
            string key = db + "." + command[name].AsString;
            List<BsonDocument> list;
            if (!Collections.TryGetValue(key, out list))
                Collections[key] = list = new List<BsonDocument>();
            return list;
        }

        private static BsonDocument Dispatch(BsonDocument command, string name, string db)
        {
            var ok = new BsonDocument("ok", 1.0);
            switch (name.ToLowerInvariant())
            {
                // The hello reply is fixed and describes a standalone writable primary; no replica
                // set or sharding fields are sent.
                case "hello":
                case "ismaster":
                    return new BsonDocument
                    {
                        { "helloOk", true }, { "ismaster", true }, { "isWritablePrimary", true },
                        { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "maxMessageSizeBytes", 48000000 },
                        { "maxWriteBatchSize", 100000 }, { "localTime", DateTime.UtcNow },
                        { "minWireVersion", 0 }, { "maxWireVersion", 8 }, { "readOnly", false }, { "ok", 1.0 }
                    };
                case "endsessions":
                    return ok;
                case "insert":
                    return Insert(Collection(db, command, name), command);
                case "update":
                    return Update(Collection(db, command, name), command);
                case "delete":
                    return Delete(Collection(db, command, name), command);
                case "find":
                    return Find(Collection(db, command, name), command, db);
                case "findandmodify":
                    return FindAndModify(Collection(db, command, name), command);
                case "aggregate":
                    return Cursor(Aggregation.Run(Collection(db, command, name), command["pipeline"].AsBsonArray), db + "." + command[name]);
                default:
                    return new BsonDocument { { "ok", 0.0 }, { "errmsg", "no such command: '" + name + "'" }, { "code", 59 } };
            }
        }

        /// <summary>
        /// All results go out in firstBatch with cursor id 0, so batchSize is ignored and no
        /// getMore is ever needed.
        /// </summary>
        private static BsonDocument Cursor(IEnumerable<BsonDocument> documents, string ns)
        {
            return new BsonDocument
            {
                { "cursor", new BsonDocument { { "firstBatch", new BsonArray(documents) }, { "id", 0L }, { "ns", ns } } },
                { "ok", 1.0 }
            };
        }

        private static BsonDocument Insert(List<BsonDocument> collection, BsonDocument command)
        {
            int n = 0;
            var errors = new BsonArray();
            var documents = command["documents"].AsBsonArray;
            for (int i = 0; i < documents.Count; i++)
            {
                var error = Add(collection, documents[i].AsBsonDocument);
                if (error == null)
                    n++;
                else
                {
                    errors.Add(new BsonDocument { { "index", i }, { "code", 11000 }, { "errmsg", error } });
                    if (command.GetValue("ordered", true).ToBoolean())
                        break;
                }
            }
            var reply = new BsonDocument { { "n", n }, { "ok", 1.0 } };
            if (errors.Count > 0)
                reply["writeErrors"] = errors;
            return reply;
        }

        /// <summary>Adds the document, giving it an ObjectId _id when it has none; a duplicate _id is refused.</summary>
        private static string Add(List<BsonDocument> collection, BsonDocument document)
        {
            if (!document.Contains("_id"))
                document.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
            // Only _id is checked for duplicates; there are no other unique indexes, as
            // createIndexes is an unknown command here.
            if (collection.Any(x => Query.Equal(x["_id"], document["_id"])))
                return "E11000 duplicate key error dup key: { _id: " + document["_id"].ToJson() + " }";
            collection.Add(document);
            return null;
        }

        private static BsonDocument Update(List<BsonDocument> collection, BsonDocument command)
        {
            int n = 0, modified = 0;
            var upserted = new BsonArray();
            var errors = new BsonArray();
            var updates = command["updates"].AsBsonArray;
            for (int i = 0; i < updates.Count; i++)
            {
                var update = updates[i].AsBsonDocument;
                var query = update["q"].AsBsonDocument;
                var matches = collection.Where(x => Query.Matches(x, query)).ToList();
                if (!update.GetValue("multi", false).ToBoolean())
                    matches = matches.Take(1).ToList();
                if (matches.Count == 0 && update.GetValue("upsert", false).ToBoolean())
                {
                    var document = Upsert(query, update["u"].AsBsonDocument);
                    var error = Add(collection, document);
                    if (error != null)
                        errors.Add(new BsonDocument { { "index", i }, { "code", 11000 }, { "errmsg", error } });
                    else
                    {
                        n++;
                        upserted.Add(new BsonDocument { { "index", i }, { "_id", document["_id"] } });
                    }
                    continue;
                }
                foreach (var match in matches)
                {
                    var changed = Apply(match, update["u"].AsBsonDocument);
                    if (!changed.Equals(match))
                        modified++;
                    collection[collection.IndexOf(match)] = changed;
                }
                n += matches.Count;
            }
            var reply = new BsonDocument { { "n", n }, { "nModified", modified }, { "ok", 1.0 } };
            if (upserted.Count > 0)
                reply["upserted"] = upserted;
            if (errors.Count > 0)
                reply["writeErrors"] = errors;
            return reply;
        }

        private static BsonDocument Delete(List<BsonDocument> collection, BsonDocument command)
        {
            int n = 0;
            foreach (BsonDocument delete in command["deletes"].AsBsonArray)
            {
                var matches = collection.Where(x => Query.Matches(x, delete["q"].AsBsonDocument)).ToList();
                if (delete.GetValue("limit", 0).ToInt32() == 1)
                    matches = matches.Take(1).ToList();
                matches.ForEach(x => collection.Remove(x));
                n += matches.Count;
            }
            return new BsonDocument { { "n", n }, { "ok", 1.0 } };
        }

        private static BsonDocument Find(List<BsonDocument> collection, BsonDocument command, string db)
        {
            // Only filter and limit are honoured; sort, skip, projection and batchSize sent by the
            // driver are ignored, unlike MongoDB.
            var filter = command.GetValue("filter", new BsonDocument()).AsBsonDocument;
            IEnumerable<BsonDocument> result = collection.Where(x => Query.Matches(x, filter));
            int limit = Math.Abs(command.GetValue("limit", 0).ToInt32());
            if (limit > 0)
                result = result.Take(limit);
            return Cursor(result.ToList(), db + "." + command["find"]);
        }

        private static BsonDocument FindAndModify(List<BsonDocument> collection, BsonDocument command)
        {
            var query = command.GetValue("query", new BsonDocument()).AsBsonDocument;
            // The first match in insertion order is taken, and sort, fields, upsert and new are
            // ignored; the reply's value is always the document before the update, which MongoDB
            // gives only when new is false.
            var match = collection.FirstOrDefault(x => Query.Matches(x, query));
            var lastError = new BsonDocument { { "n", match == null ? 0 : 1 }, { "updatedExisting", match != null } };
            BsonValue value = match == null ? (BsonValue)BsonNull.Value : match;
            if (match != null)
                collection[collection.IndexOf(match)] = Apply(match, command["update"].AsBsonDocument);
            return new BsonDocument { { "lastErrorObject", lastError }, { "value", value }, { "ok", 1.0 } };
        }

        /// <summary>A new document from the query's equality fields and the update.</summary>
        private static BsonDocument Upsert(BsonDocument query, BsonDocument update)
        {
            var document = new BsonDocument();
            foreach (var element in query)
                if (!element.Name.StartsWith("$") && !element.Value.IsBsonRegularExpression
                    && !(element.Value.IsBsonDocument && element.Value.AsBsonDocument.Names.Any(x => x.StartsWith("$"))))
                    Query.Set(document, element.Name, element.Value);
            var result = Apply(document, update);
            if (!result.Contains("_id"))
                result.InsertAt(0, new BsonElement("_id", document.GetValue("_id", ObjectId.GenerateNewId())));
            return result;
        }

        private static bool IsOperatorUpdate(BsonDocument update)
        {
            return update.ElementCount > 0 && update.GetElement(0).Name.StartsWith("$");
        }

        /// <summary>A copy of the document with a replacement or $set, $inc applied; _id stays.</summary>
        private static BsonDocument Apply(BsonDocument document, BsonDocument update)
        {
            if (!IsOperatorUpdate(update))
            {
                var replacement = new BsonDocument();
                if (document.Contains("_id"))
                    replacement["_id"] = document["_id"];
                foreach (var element in update)
                    replacement[element.Name] = element.Value;
                return replacement;
            }
            var result = document.DeepClone().AsBsonDocument;
            foreach (var op in update)
            {
                foreach (var element in op.Value.AsBsonDocument)
                {
                    // Only $set and $inc are applied; $unset, $push and the other MongoDB update
                    // operators throw, and the command fails.
                    switch (op.Name)
                    {
                        case "$set":
                            Query.Set(result, element.Name, element.Value);
                            break;
                        case "$inc":
                            var current = Query.Get(result, element.Name);
                            Query.Set(result, element.Name, current == null ? element.Value : Aggregation.Add(current, element.Value));
                            break;
                        default:
                            throw new NotSupportedException("unknown update operator " + op.Name);
                    }
                }
            }
            return result;
        }
    }
}
