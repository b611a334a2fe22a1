// Stands in for a MongoDB server's wire protocol as MongoDB.Driver speaks it to the program
// (MongoDbRuntimeQueryService, the MongoDB datasource dialog and sync): OP_MSG commands, and the
// legacy OP_QUERY hello of the handshake, answered from MongoStore. Commands: hello/isMaster,
// ping, buildInfo, endSessions, insert, find, getMore, killCursors, aggregate, count; any other
// answers a CommandNotFound error.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace ObdeNix.AIBridge.StandIn;

public sealed class MongoWireListener : IDisposable
{
    private const int OpReply = 1;
    private const int OpQuery = 2004;
    private const int OpMsg = 2013;
    private const int DefaultBatchSize = 101;

    private readonly MongoStore _store;
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly List<TcpClient> _clients = new();
    private readonly Dictionary<long, Cursor> _cursors = new();
    private long _lastCursorId;
    private int _lastRequestId;
    private int _lastConnectionId;

    public MongoWireListener(MongoStore store, int port)
    {
        _store = store;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = AcceptAsync();
    }

    public int Port => ((IPEndPoint) _listener.LocalEndpoint).Port;

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
        lock (_clients)
        {
            foreach (var client in _clients.ToList())
                client.Dispose();
        }
    }

    private async Task AcceptAsync()
    {
        try
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync(_stop.Token);
                lock (_clients)
                    _clients.Add(client);
                _ = ServeAsync(client);
            }
        }
        catch (Exception) when (_stop.IsCancellationRequested)
        {
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        var connectionId = Interlocked.Increment(ref _lastConnectionId);
        try
        {
            var stream = client.GetStream();
            var header = new byte[16];
            while (true)
            {
                await stream.ReadExactlyAsync(header, _stop.Token);
                var body = new byte[ReadInt32(header, 0) - 16];
                await stream.ReadExactlyAsync(body, _stop.Token);
                var requestId = ReadInt32(header, 4);
                var reply = ReadInt32(header, 12) switch
                {
                    OpMsg => HandleMessage(body, requestId, connectionId),
                    OpQuery => HandleQuery(body, requestId, connectionId),
                    var opCode => throw new InvalidDataException($"Unsupported opcode {opCode}.")
                };
                if (reply != null)
                    await stream.WriteAsync(reply, _stop.Token);
            }
        }
        catch (Exception)
        {
            // The client closed the connection, sent something unreadable, or the listener stopped.
        }
        finally
        {
            lock (_clients)
                _clients.Remove(client);
            client.Dispose();
        }
    }

    /// <summary>
    /// OP_MSG: flag bits, then a body section (kind 0) and document sequences (kind 1) that become
    /// arrays of the command; bit 0 adds a checksum at the end, bit 1 asks for no reply.
    /// </summary>
    private byte[]? HandleMessage(byte[] body, int requestId, int connectionId)
    {
        var flags = ReadInt32(body, 0);
        // The four checksum bytes are skipped without being checked, whereas a MongoDB server
        // verifies the CRC-32C checksum and rejects a message that fails it.
        var end = ((flags & 1) != 0) ? body.Length - 4 : body.Length;
        var command = new BsonDocument();
        var sequences = new List<BsonElement>();
        for (var position = 4; position < end;)
        {
            var kind = body[position++];
            var size = ReadInt32(body, position);
            if (kind == 0)
            {
                command = ReadDocument(body, position);
            }
            else
            {
                var nameEnd = Array.IndexOf(body, (byte) 0, position + 4);
                var documents = new BsonArray();
                for (var offset = nameEnd + 1; offset < position + size; offset += ReadInt32(body, offset))
                    documents.Add(ReadDocument(body, offset));
                sequences.Add(new BsonElement(Encoding.UTF8.GetString(body, position + 4, nameEnd - position - 4), documents));
            }
            position += size;
        }
        foreach (var sequence in sequences)
            command[sequence.Name] = sequence.Value;

        var result = Run(command, connectionId);
        if ((flags & 2) != 0)
            return null;

        var document = result.ToBson();
        var reply = new byte[21 + document.Length];
        WriteHeader(reply, requestId, OpMsg);
        document.CopyTo(reply, 21);
        return reply;
    }

    /// <summary>
    /// OP_QUERY on "db.$cmd": flags, collection name, skip, return count, then the command; the
    /// OP_REPLY carries one document.
    /// </summary>
    private byte[] HandleQuery(byte[] body, int requestId, int connectionId)
    {
        var nameEnd = Array.IndexOf(body, (byte) 0, 4);
        var command = ReadDocument(body, nameEnd + 9);
        if (command.TryGetValue("$query", out var wrapped))
            command = wrapped.AsBsonDocument;
        // Any command is run from OP_QUERY here, while current MongoDB servers accept OP_QUERY
        // only for the hello and isMaster handshake.
        command["$db"] = Encoding.UTF8.GetString(body, 4, nameEnd - 4).Split('.')[0];

        var document = Run(command, connectionId).ToBson();
        var reply = new byte[36 + document.Length];
        WriteHeader(reply, requestId, OpReply);
        BinaryPrimitives.WriteInt32LittleEndian(reply.AsSpan(32), 1);
        document.CopyTo(reply, 36);
        return reply;
    }

    private BsonDocument Run(BsonDocument command, int connectionId)
    {
        try
        {
            var name = command.GetElement(0).Name;
            var database = command.GetValue("$db", "admin").AsString;
            // Several answers are fixed. buildInfo always gives version 7.0.0 with few of a real
            // server's fields, and endSessions ends nothing because no sessions are kept. count
            // applies only its query and ignores skip and limit, which a MongoDB server applies.
            return name switch
            {
                "hello" or "isMaster" or "ismaster" => Ok(new BsonDocument
                {
                    { "helloOk", true },
                    { "isWritablePrimary", true },
                    { "ismaster", true },
                    { "maxBsonObjectSize", 16 * 1024 * 1024 },
                    { "maxMessageSizeBytes", 48000000 },
                    { "maxWriteBatchSize", 100000 },
                    { "localTime", DateTime.UtcNow },
                    { "logicalSessionTimeoutMinutes", 30 },
                    { "connectionId", connectionId },
                    { "minWireVersion", 0 },
                    { "maxWireVersion", 21 },
                    { "readOnly", false }
                }),
                "ping" or "endSessions" => Ok(new BsonDocument()),
                "buildInfo" or "buildinfo" => Ok(new BsonDocument
                {
                    { "version", "7.0.0" },
                    { "versionArray", new BsonArray { 7, 0, 0, 0 } },
                    { "maxBsonObjectSize", 16 * 1024 * 1024 }
                }),
                "insert" => Insert(database, command),
                "find" => Find(database, command),
                "aggregate" => OpenCursor(
                    database + "." + command["aggregate"].AsString,
                    _store.Aggregate(database, command["aggregate"].AsString, command["pipeline"].AsBsonArray.Select(stage => stage.AsBsonDocument)),
                    command.GetValue("cursor", new BsonDocument()).AsBsonDocument.GetValue("batchSize", DefaultBatchSize).ToInt32(),
                    false),
                "getMore" => GetMore(command),
                "killCursors" => KillCursors(command),
                "count" => Ok(new BsonDocument("n", _store.Aggregate(
                    database,
                    command["count"].AsString,
                    new[] { new BsonDocument("$match", command.GetValue("query", new BsonDocument())) }).Count)),
                _ => throw new MongoStandInException($"no such command: '{name}'", 59)
            };
        }
        catch (Exception exception)
        {
            // Every failure other than the named ones gets code 2, whereas a MongoDB server gives
            // a code specific to the error.
            return new BsonDocument
            {
                { "ok", 0.0 },
                { "errmsg", exception.Message },
                { "code", (exception as MongoStandInException)?.Code ?? 2 }
            };
        }
    }

    private BsonDocument Insert(string database, BsonDocument command)
    {
        var documents = command["documents"].AsBsonArray.Select(document => document.AsBsonDocument).ToList();
        // If the store throws, the whole command fails with ok 0, whereas a MongoDB server reports
        // failed documents in writeErrors and still answers ok 1.
        _store.Insert(database, command["insert"].AsString, documents);
        return Ok(new BsonDocument("n", documents.Count));
    }

    /// <summary>
    /// find runs as the pipeline $match, $sort, $skip, $limit, $project of its options.
    /// </summary>
    private BsonDocument Find(string database, BsonDocument command)
    {
        var collection = command["find"].AsString;
        var pipeline = new List<BsonDocument> { new("$match", command.GetValue("filter", new BsonDocument())) };
        if (command.TryGetValue("sort", out var sort))
            pipeline.Add(new BsonDocument("$sort", sort));
        if (command.TryGetValue("skip", out var skip))
            pipeline.Add(new BsonDocument("$skip", skip));
        if (command.TryGetValue("limit", out var limit) && limit.ToInt64() != 0)
            pipeline.Add(new BsonDocument("$limit", Math.Abs(limit.ToInt64())));
        if (command.TryGetValue("projection", out var projection))
            pipeline.Add(new BsonDocument("$project", projection));
        return OpenCursor(
            database + "." + collection,
            _store.Aggregate(database, collection, pipeline),
            command.GetValue("batchSize", DefaultBatchSize).ToInt32(),
            command.GetValue("singleBatch", false).ToBoolean());
    }

    /// <summary>
    /// Returns the first batch; what is left stays under a cursor id for getMore (0 when nothing
    /// is left).
    /// </summary>
    private BsonDocument OpenCursor(string collectionNamespace, List<BsonDocument> documents, int batchSize, bool singleBatch)
    {
        // Batches are cut by document count alone, and getMore with no batchSize returns all that
        // is left. A MongoDB server also ends a batch at 16 MiB of data.
        var firstBatch = documents.Take(batchSize).ToList();
        long id = 0;
        if (!singleBatch && documents.Count > firstBatch.Count)
        {
            lock (_cursors)
            {
                id = ++_lastCursorId;
                // A cursor stays until it is drained or killed, with no idle timeout, unlike a
                // MongoDB server, which by default closes idle cursors after ten minutes.
                _cursors[id] = new Cursor(collectionNamespace, new Queue<BsonDocument>(documents.Skip(firstBatch.Count)));
            }
        }
        return Ok(new BsonDocument("cursor", new BsonDocument { { "firstBatch", new BsonArray(firstBatch) }, { "id", id }, { "ns", collectionNamespace } }));
    }

    private BsonDocument GetMore(BsonDocument command)
    {
        // The getMore command's collection field is not checked against the cursor's namespace, as
        // a MongoDB server checks it.
        var id = command["getMore"].ToInt64();
        lock (_cursors)
        {
            if (!_cursors.TryGetValue(id, out var cursor))
                throw new MongoStandInException($"cursor id {id} not found", 43);
            var batchSize = command.GetValue("batchSize", int.MaxValue).ToInt32();
            var nextBatch = new BsonArray();
            while (nextBatch.Count < batchSize && cursor.Remaining.TryDequeue(out var document))
                nextBatch.Add(document);
            if (cursor.Remaining.Count == 0)
            {
                _cursors.Remove(id);
                id = 0;
            }
            return Ok(new BsonDocument("cursor", new BsonDocument { { "nextBatch", nextBatch }, { "id", id }, { "ns", cursor.Namespace } }));
        }
    }

    private BsonDocument KillCursors(BsonDocument command)
    {
        var killed = new BsonArray();
        var notFound = new BsonArray();
        lock (_cursors)
        {
            foreach (var id in command["cursors"].AsBsonArray)
                (_cursors.Remove(id.ToInt64()) ? killed : notFound).Add(id);
        }
        return Ok(new BsonDocument
        {
            { "cursorsKilled", killed },
            { "cursorsNotFound", notFound },
            { "cursorsAlive", new BsonArray() },
            { "cursorsUnknown", new BsonArray() }
        });
    }

    private static BsonDocument Ok(BsonDocument result) => result.Add("ok", 1.0);

    private static int ReadInt32(byte[] buffer, int offset) => BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(offset));

    private static BsonDocument ReadDocument(byte[] buffer, int offset) => BsonSerializer.Deserialize<BsonDocument>(buffer.AsSpan(offset, ReadInt32(buffer, offset)).ToArray());

    private void WriteHeader(byte[] message, int responseTo, int opCode)
    {
        BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(0), message.Length);
        BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(4), Interlocked.Increment(ref _lastRequestId));
        BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(8), responseTo);
        BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(12), opCode);
    }

    private sealed record Cursor(string Namespace, Queue<BsonDocument> Remaining);
}
