// Plain stand-in for a MongoDB server, used only to run the project's code and tests here.
// It answers only what MongoDB.Driver 2.x sends for this project. This file holds the in-memory
// store and the command handlers.
using MongoDB.Bson;

namespace MongoServer;

public class Collection
{
    public List<BsonDocument> Documents { get; } = [];
    public List<BsonDocument> Indexes { get; } = []; // specs from createIndexes; _id_ is implied
}

public class Commands
{
    readonly Dictionary<string, Dictionary<string, Collection>> databases = [];
    readonly object gate = new();

    static readonly BsonDocument IdIndex = new() { { "v", 2 }, { "key", new BsonDocument("_id", 1) }, { "name", "_id_" } };

    // Runs one command under the lock and returns the serialized reply. The reply is serialized
    // inside the lock too, since it may hold stored documents.
    public byte[] Run(string db, BsonDocument command, int connectionId)
    {
        lock (gate)
        {
            BsonDocument reply;
            try
            {
                reply = Dispatch(db, command, connectionId);
            }
            catch (CommandException e)
            {
                reply = Error(e.Code, e.CodeName, e.Message);
            }
            catch (Exception e)
            {
                // A malformed or unexpected command (wrong field types and the like).
                reply = Error(2, "BadValue", e.Message);
            }
            return reply.ToBson();
        }
    }

    static BsonDocument Error(int code, string codeName, string message) =>
        new() { { "ok", 0.0 }, { "errmsg", message }, { "code", code }, { "codeName", codeName } };

    static BsonDocument Ok() => new("ok", 1.0);

    BsonDocument Dispatch(string db, BsonDocument command, int connectionId)
    {
        string name = command.GetElement(0).Name;
        return name switch
        {
            "hello" or "isMaster" or "ismaster" => Hello(connectionId),
            "ping" or "endSessions" => Ok(),
            "buildInfo" or "buildinfo" => new BsonDocument
            {
                { "version", "6.0.0" }, { "versionArray", new BsonArray { 6, 0, 0, 0 } },
                { "maxBsonObjectSize", 16777216 }, { "ok", 1.0 },
            },
            "killCursors" => new BsonDocument
            {
                { "cursorsKilled", command.GetValue("cursors", new BsonArray()) }, { "cursorsNotFound", new BsonArray() },
                { "cursorsAlive", new BsonArray() }, { "cursorsUnknown", new BsonArray() }, { "ok", 1.0 },
            },
            // Every cursor is answered whole in its first batch, so a getMore finds nothing.
            "getMore" => new BsonDocument
            {
                { "cursor", new BsonDocument { { "nextBatch", new BsonArray() }, { "id", 0L }, { "ns", $"{db}.{command["collection"]}" } } },
                { "ok", 1.0 },
            },
            "listCollections" => ListCollections(db, command),
            "listIndexes" => ListIndexes(db, command),
            "createIndexes" => CreateIndexes(db, command),
            "drop" => Drop(db, command),
            "dropDatabase" => DropDatabase(db),
            "find" => Find(db, command),
            "insert" => Insert(db, command),
            "update" => Update(db, command),
            "delete" => Delete(db, command),
            "findAndModify" or "findandmodify" => FindAndModify(db, command),
            "count" => Count(db, command),
            "distinct" => Distinct(db, command),
            "aggregate" => Aggregate(db, command),
            _ => throw new CommandException(59, "CommandNotFound", $"no such command: '{name}'"),
        };
    }

    // No topologyVersion (the driver would switch to streaming hello) and no compression.
    // logicalSessionTimeoutMinutes lets the driver use sessions; the lsid it then sends is ignored.
    static BsonDocument Hello(int connectionId) => new()
    {
        { "helloOk", true }, { "ismaster", true }, { "isWritablePrimary", true },
        { "maxBsonObjectSize", 16777216 }, { "maxMessageSizeBytes", 48000000 }, { "maxWriteBatchSize", 100000 },
        { "localTime", DateTime.UtcNow }, { "logicalSessionTimeoutMinutes", 30 }, { "connectionId", connectionId },
        { "minWireVersion", 0 }, { "maxWireVersion", 17 }, { "readOnly", false }, { "ok", 1.0 },
    };

    #region Store

    Collection? Get(string db, string name) =>
        databases.TryGetValue(db, out var collections) && collections.TryGetValue(name, out var collection) ? collection : null;

    Collection GetOrCreate(string db, string name)
    {
        if (!databases.TryGetValue(db, out var collections)) databases[db] = collections = [];
        if (!collections.TryGetValue(name, out var collection)) collections[name] = collection = new Collection();
        return collection;
    }

    List<BsonDocument> DocumentsOf(string db, string name) => Get(db, name)?.Documents ?? [];

    static BsonDocument? Doc(BsonDocument command, string name) =>
        command.TryGetValue(name, out var value) && value is BsonDocument document ? document : null;

    static bool Flag(BsonDocument command, string name, bool fallback = false) =>
        command.TryGetValue(name, out var value) && !value.IsBsonNull ? value.ToBoolean() : fallback;

    static BsonDocument CursorReply(string ns, IEnumerable<BsonDocument> documents) => new()
    {
        { "cursor", new BsonDocument { { "firstBatch", new BsonArray(documents) }, { "id", 0L }, { "ns", ns } } },
        { "ok", 1.0 },
    };

    // MongoDB keeps _id as the first field, and generates an ObjectId when it is missing.
    static void EnsureId(BsonDocument document)
    {
        int index = document.IndexOfName("_id");
        if (index == 0) return;
        var id = index > 0 ? document[index] : ObjectId.GenerateNewId();
        if (index > 0) document.RemoveAt(index);
        document.InsertAt(0, new BsonElement("_id", id));
    }

    static void CheckDuplicate(string db, string name, Collection collection, BsonDocument document)
    {
        var id = document["_id"];
        if (collection.Documents.Any(d => Matcher.Equal(d["_id"], id)))
            throw new CommandException(11000, "DuplicateKey",
                $"E11000 duplicate key error collection: {db}.{name} index: _id_ dup key: {{ _id: {id} }}");
    }

    static BsonDocument WriteError(int index, CommandException e) =>
        new() { { "index", index }, { "code", e.Code }, { "errmsg", e.Message } };

    #endregion

    #region Metadata commands

    BsonDocument ListCollections(string db, BsonDocument command)
    {
        var filter = Doc(command, "filter");
        bool nameOnly = Flag(command, "nameOnly");
        var found = databases.TryGetValue(db, out var collections) ? collections.Keys.ToList() : [];
        var entries = found.Select(name => nameOnly
                ? new BsonDocument { { "name", name }, { "type", "collection" } }
                : new BsonDocument
                {
                    { "name", name }, { "type", "collection" }, { "options", new BsonDocument() },
                    { "info", new BsonDocument("readOnly", false) }, { "idIndex", IdIndex.DeepClone() },
                })
            .Where(entry => Matcher.Matches(entry, filter));
        return CursorReply($"{db}.$cmd.listCollections", entries);
    }

    BsonDocument ListIndexes(string db, BsonDocument command)
    {
        string name = command["listIndexes"].AsString;
        var indexes = new List<BsonDocument>();
        if (Get(db, name) is Collection collection)
        {
            indexes.Add(IdIndex);
            indexes.AddRange(collection.Indexes);
        }
        return CursorReply($"{db}.{name}", indexes);
    }

    BsonDocument CreateIndexes(string db, BsonDocument command)
    {
        string name = command["createIndexes"].AsString;
        bool created = Get(db, name) == null;
        var collection = GetOrCreate(db, name);
        int before = collection.Indexes.Count + 1;
        foreach (var spec in command["indexes"].AsBsonArray.Select(s => s.AsBsonDocument))
        {
            string indexName = spec["name"].AsString;
            if (indexName == "_id_" || collection.Indexes.Any(i => i["name"] == indexName)) continue;
            var stored = new BsonDocument("v", 2);
            stored.AddRange(spec.Where(e => e.Name != "v"));
            collection.Indexes.Add(stored);
        }
        return new BsonDocument
        {
            { "createdCollectionAutomatically", created }, { "numIndexesBefore", before },
            { "numIndexesAfter", collection.Indexes.Count + 1 }, { "ok", 1.0 },
        };
    }

    BsonDocument DropDatabase(string db)
    {
        databases.Remove(db);
        return new BsonDocument { { "dropped", db }, { "ok", 1.0 } };
    }

    BsonDocument Drop(string db, BsonDocument command)
    {
        string name = command["drop"].AsString;
        var collection = Get(db, name);
        if (collection != null) databases[db].Remove(name);
        return new BsonDocument { { "nIndexesWas", (collection?.Indexes.Count ?? -1) + 1 }, { "ns", $"{db}.{name}" }, { "ok", 1.0 } };
    }

    #endregion

    #region Reads

    BsonDocument Find(string db, BsonDocument command)
    {
        string name = command["find"].AsString;
        IEnumerable<BsonDocument> documents = DocumentsOf(db, name).Where(d => Matcher.Matches(d, Doc(command, "filter")));
        if (Doc(command, "sort") is BsonDocument sort) documents = Matcher.Sort(documents, sort);
        documents = documents.Skip(command.GetValue("skip", 0).ToInt32());
        // A negative limit means the same count in a single batch; every batch is single here.
        long limit = Math.Abs(command.GetValue("limit", 0).ToInt64());
        if (limit > 0) documents = documents.Take((int)limit);
        var projection = Doc(command, "projection");
        return CursorReply($"{db}.{name}", documents.Select(d => Matcher.Project(d, projection)).ToList());
    }

    BsonDocument Count(string db, BsonDocument command)
    {
        string name = command["count"].AsString;
        int n = DocumentsOf(db, name).Count(d => Matcher.Matches(d, Doc(command, "query")));
        n = Math.Max(0, n - command.GetValue("skip", 0).ToInt32());
        long limit = Math.Abs(command.GetValue("limit", 0).ToInt64());
        if (limit > 0) n = (int)Math.Min(n, limit);
        return new BsonDocument { { "n", n }, { "ok", 1.0 } };
    }

    // Array values are unwound, so each element counts as a distinct value.
    BsonDocument Distinct(string db, BsonDocument command)
    {
        string name = command["distinct"].AsString;
        string key = command["key"].AsString;
        var values = new List<BsonValue>();
        foreach (var document in DocumentsOf(db, name).Where(d => Matcher.Matches(d, Doc(command, "query"))))
            foreach (var value in Matcher.Resolve(document, key).SelectMany(v => v is BsonArray array ? array : [v]))
                if (!values.Any(v => Matcher.Equal(v, value))) values.Add(value);
        return new BsonDocument { { "values", new BsonArray(values) }, { "ok", 1.0 } };
    }

    BsonDocument Aggregate(string db, BsonDocument command)
    {
        // { aggregate: 1 } runs on the database with no input documents.
        string name = command["aggregate"].IsString ? command["aggregate"].AsString : "$cmd.aggregate";
        var results = Aggregation.Run(from => DocumentsOf(db, from), DocumentsOf(db, name), command["pipeline"].AsBsonArray);
        return CursorReply($"{db}.{name}", results);
    }

    #endregion

    #region Writes

    BsonDocument Insert(string db, BsonDocument command)
    {
        string name = command["insert"].AsString;
        var collection = GetOrCreate(db, name);
        bool ordered = Flag(command, "ordered", true);
        var errors = new BsonArray();
        int n = 0;
        var documents = command["documents"].AsBsonArray;
        for (int i = 0; i < documents.Count; i++)
        {
            var document = documents[i].AsBsonDocument.DeepClone().AsBsonDocument;
            EnsureId(document);
            try
            {
                CheckDuplicate(db, name, collection, document);
                collection.Documents.Add(document);
                n++;
            }
            catch (CommandException e)
            {
                errors.Add(WriteError(i, e));
                if (ordered) break;
            }
        }
        return WriteReply(n, errors);
    }

    static BsonDocument WriteReply(int n, BsonArray errors, BsonDocument? extra = null)
    {
        var reply = new BsonDocument("n", n);
        if (extra != null) reply.AddRange(extra);
        if (errors.Count > 0) reply["writeErrors"] = errors;
        reply["ok"] = 1.0;
        return reply;
    }

    // The document after an update: operators applied to a copy, or a replacement that keeps the
    // original _id. Changing _id of an existing document is refused, as MongoDB does.
    static BsonDocument Updated(BsonDocument original, BsonValue update, BsonArray? arrayFilters, bool inserting)
    {
        if (update is not BsonDocument updateDocument)
            throw new CommandException(2, "BadValue", "pipeline-style updates are not supported by this stand-in");
        BsonDocument result;
        if (Matcher.IsOperatorDocument(updateDocument))
        {
            result = original.DeepClone().AsBsonDocument;
            Matcher.ApplyOperators(result, updateDocument, inserting, arrayFilters);
        }
        else
        {
            // A replacement: the original _id first, then the new fields (an _id among them must
            // be the same one, except on upsert where the original is only the filter's seed).
            result = new BsonDocument();
            if (original.TryGetValue("_id", out var id)) result["_id"] = id;
            foreach (var element in updateDocument) result[element.Name] = element.Value.DeepClone();
        }
        if (!inserting && original.TryGetValue("_id", out var before) &&
            !(result.TryGetValue("_id", out var after) && after.BsonType == before.BsonType && Matcher.Equal(before, after)))
            throw new CommandException(66, "ImmutableField", "Performing an update on the path '_id' would modify the immutable field '_id'");
        EnsureId(result);
        return result;
    }

    BsonDocument Update(string db, BsonDocument command)
    {
        string name = command["update"].AsString;
        var collection = GetOrCreate(db, name);
        bool ordered = Flag(command, "ordered", true);
        var errors = new BsonArray();
        var upserted = new BsonArray();
        int n = 0, modified = 0;
        var updates = command["updates"].AsBsonArray;
        for (int i = 0; i < updates.Count; i++)
        {
            var spec = updates[i].AsBsonDocument;
            var query = spec["q"].AsBsonDocument;
            var arrayFilters = spec.GetValue("arrayFilters", BsonNull.Value) as BsonArray;
            try
            {
                var documents = collection.Documents;
                bool matched = false;
                for (int k = 0; k < documents.Count; k++)
                {
                    if (!Matcher.Matches(documents[k], query)) continue;
                    var updated = Updated(documents[k], spec["u"], arrayFilters, false);
                    if (!updated.Equals(documents[k])) modified++;
                    documents[k] = updated;
                    matched = true;
                    n++;
                    if (!Flag(spec, "multi")) break;
                }
                if (!matched && Flag(spec, "upsert"))
                {
                    var inserted = Updated(Matcher.SeedFromFilter(query), spec["u"], arrayFilters, true);
                    CheckDuplicate(db, name, collection, inserted);
                    documents.Add(inserted);
                    upserted.Add(new BsonDocument { { "index", i }, { "_id", inserted["_id"] } });
                    n++;
                }
            }
            catch (CommandException e)
            {
                errors.Add(WriteError(i, e));
                if (ordered) break;
            }
        }
        var extra = new BsonDocument("nModified", modified);
        if (upserted.Count > 0) extra["upserted"] = upserted;
        return WriteReply(n, errors, extra);
    }

    BsonDocument Delete(string db, BsonDocument command)
    {
        string name = command["delete"].AsString;
        var documents = DocumentsOf(db, name);
        int n = 0;
        foreach (var spec in command["deletes"].AsBsonArray.Select(d => d.AsBsonDocument))
        {
            var query = spec["q"].AsBsonDocument;
            if (spec.GetValue("limit", 0).ToInt32() == 1)
            {
                int index = documents.FindIndex(d => Matcher.Matches(d, query));
                if (index < 0) continue;
                documents.RemoveAt(index);
                n++;
            }
            else
            {
                n += documents.RemoveAll(d => Matcher.Matches(d, query));
            }
        }
        return WriteReply(n, []);
    }

    BsonDocument FindAndModify(string db, BsonDocument command)
    {
        string name = command.GetElement(0).Value.AsString;
        var query = Doc(command, "query") ?? [];
        var fields = Doc(command, "fields");
        var arrayFilters = command.GetValue("arrayFilters", BsonNull.Value) as BsonArray;
        var documents = DocumentsOf(db, name);

        IEnumerable<BsonDocument> matches = documents.Where(d => Matcher.Matches(d, query));
        if (Doc(command, "sort") is BsonDocument sort) matches = Matcher.Sort(matches, sort);
        var target = matches.FirstOrDefault();
        int index = target == null ? -1 : documents.FindIndex(d => ReferenceEquals(d, target));

        var lastError = new BsonDocument();
        BsonDocument? value = null;
        if (Flag(command, "remove"))
        {
            if (target != null) documents.RemoveAt(index);
            lastError["n"] = target == null ? 0 : 1;
            value = target;
        }
        else if (target != null)
        {
            var updated = Updated(target, command["update"], arrayFilters, false);
            documents[index] = updated;
            lastError.AddRange(new BsonDocument { { "n", 1 }, { "updatedExisting", true } });
            value = Flag(command, "new") ? updated : target;
        }
        else if (Flag(command, "upsert"))
        {
            var collection = GetOrCreate(db, name);
            var inserted = Updated(Matcher.SeedFromFilter(query), command["update"], arrayFilters, true);
            CheckDuplicate(db, name, collection, inserted);
            collection.Documents.Add(inserted);
            lastError.AddRange(new BsonDocument { { "n", 1 }, { "updatedExisting", false }, { "upserted", inserted["_id"] } });
            value = Flag(command, "new") ? inserted : null;
        }
        else
        {
            lastError.AddRange(new BsonDocument { { "n", 0 }, { "updatedExisting", false } });
        }

        return new BsonDocument
        {
            { "lastErrorObject", lastError },
            { "value", value == null ? BsonNull.Value : Matcher.Project(value, fields) },
            { "ok", 1.0 },
        };
    }

    #endregion
}
