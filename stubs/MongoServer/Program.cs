// Plain stand-in for a MongoDB server, used only to run the project's code and tests here.
// It answers only what MongoDB.Driver 2.x sends for this project. This file holds the socket
// loop and the wire framing (OP_QUERY / OP_REPLY for the first handshake, OP_MSG after it).
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace MongoServer;

public static class Program
{
    const int OpReply = 1, OpQuery = 2004, OpMsg = 2013;

    static readonly Commands commands = new();
    static int lastConnectionId, lastRequestId;

    public static async Task Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 27017;
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"mongo stand-in listening on 127.0.0.1:{port}");

        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            int id = Interlocked.Increment(ref lastConnectionId);
            _ = Task.Run(() => Serve(client, id));
        }
    }

    static async Task Serve(TcpClient client, int connectionId)
    {
        using var _ = client;
        client.NoDelay = true;
        var stream = client.GetStream();
        var header = new byte[16];
        try
        {
            while (true)
            {
                if (!await ReadExactly(stream, header)) return;
                int length = BinaryPrimitives.ReadInt32LittleEndian(header);
                int requestId = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
                int opCode = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(12));
                var body = new byte[length - 16];
                if (!await ReadExactly(stream, body)) return;

                byte[]? reply = opCode switch
                {
                    OpQuery => HandleQuery(body, requestId, connectionId),
                    OpMsg => HandleMsg(body, requestId, connectionId),
                    _ => throw new InvalidDataException($"unsupported opCode {opCode}"),
                };
                if (reply != null) await stream.WriteAsync(reply);
            }
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException)
        {
            // The driver closed the connection; nothing to do.
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"connection {connectionId}: {e}");
        }
    }

    static async Task<bool> ReadExactly(NetworkStream stream, byte[] buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = await stream.ReadAsync(buffer.AsMemory(read));
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    // OP_QUERY: int32 flags, cstring fullCollectionName ("db.$cmd"), int32 skip, int32 return,
    // query document. Only commands come this way (the driver's first hello).
    static byte[] HandleQuery(byte[] body, int requestId, int connectionId)
    {
        int pos = 4;
        string ns = ReadCString(body, ref pos);
        pos += 8;
        var query = ReadDocument(body, ref pos);
        // A command with a read preference is wrapped as { $query: {...}, $readPreference: ... }.
        if (query.TryGetValue("$query", out var inner)) query = inner.AsBsonDocument;

        string db = ns.EndsWith(".$cmd") ? ns[..^5] : ns;
        var bytes = commands.Run(db, query, connectionId);

        var reply = new byte[16 + 20 + bytes.Length];
        WriteHeader(reply, requestId, OpReply);
        // responseFlags 0, cursorID 0, startingFrom 0 are already zero.
        BinaryPrimitives.WriteInt32LittleEndian(reply.AsSpan(32), 1); // numberReturned
        bytes.CopyTo(reply, 36);
        return reply;
    }

    // OP_MSG: uint32 flagBits, then sections up to the end (less a checksum when flag bit 0 is
    // set). Kind 0 is the body document; kind 1 is a named sequence of documents that becomes an
    // array field of the body.
    static byte[]? HandleMsg(byte[] body, int requestId, int connectionId)
    {
        uint flags = BinaryPrimitives.ReadUInt32LittleEndian(body);
        int end = (flags & 1) != 0 ? body.Length - 4 : body.Length;
        int pos = 4;
        BsonDocument? command = null;
        var sequences = new List<(string, BsonArray)>();
        while (pos < end)
        {
            byte kind = body[pos++];
            if (kind == 0)
            {
                command = ReadDocument(body, ref pos);
            }
            else
            {
                int sectionEnd = pos + BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(pos));
                pos += 4;
                string identifier = ReadCString(body, ref pos);
                var documents = new BsonArray();
                while (pos < sectionEnd) documents.Add(ReadDocument(body, ref pos));
                sequences.Add((identifier, documents));
            }
        }
        if (command == null) throw new InvalidDataException("OP_MSG without a body section");
        foreach (var (identifier, documents) in sequences) command[identifier] = documents;

        string db = command.GetValue("$db", "admin").AsString;
        var bytes = commands.Run(db, command, connectionId);

        // moreToCome (bit 1) means the driver expects no reply (unacknowledged write).
        if ((flags & 2) != 0) return null;

        var reply = new byte[16 + 5 + bytes.Length];
        WriteHeader(reply, requestId, OpMsg);
        // flagBits 0 and section kind 0 are already zero.
        bytes.CopyTo(reply, 21);
        return reply;
    }

    static void WriteHeader(byte[] message, int responseTo, int opCode)
    {
        BinaryPrimitives.WriteInt32LittleEndian(message, message.Length);
        BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(4), Interlocked.Increment(ref lastRequestId));
        BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(8), responseTo);
        BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(12), opCode);
    }

    static string ReadCString(byte[] buffer, ref int pos)
    {
        int zero = Array.IndexOf(buffer, (byte)0, pos);
        string s = Encoding.UTF8.GetString(buffer, pos, zero - pos);
        pos = zero + 1;
        return s;
    }

    static BsonDocument ReadDocument(byte[] buffer, ref int pos)
    {
        int size = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(pos));
        var document = BsonSerializer.Deserialize<BsonDocument>(buffer.AsSpan(pos, size).ToArray());
        pos += size;
        return document;
    }
}
