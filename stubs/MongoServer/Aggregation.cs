// Plain stand-in for a MongoDB server, used only to run the project's code and tests here.
// It answers only what MongoDB.Driver 2.x sends for this project. This file runs aggregation
// pipelines: $match, $sort, $skip, $limit, $count, $project, $lookup and $unwind.
using MongoDB.Bson;

namespace MongoServer;

public static class Aggregation
{
    // collectionOf gives the documents of another collection of the same database (for $lookup).
    // Stages that change documents work on copies, so stored documents are never touched.
    public static List<BsonDocument> Run(Func<string, List<BsonDocument>> collectionOf, List<BsonDocument> input, BsonArray pipeline)
    {
        var documents = input;
        foreach (var stageValue in pipeline)
        {
            var stage = stageValue.AsBsonDocument.GetElement(0);
            var spec = stage.Value;
            documents = stage.Name switch
            {
                "$match" => documents.Where(d => Matcher.Matches(d, spec.AsBsonDocument)).ToList(),
                "$sort" => Matcher.Sort(documents, spec.AsBsonDocument),
                "$skip" => documents.Skip(spec.ToInt32()).ToList(),
                "$limit" => documents.Take(spec.ToInt32()).ToList(),
                // No output document at all when there is nothing to count.
                "$count" => documents.Count == 0 ? [] : [new BsonDocument(spec.AsString, documents.Count)],
                "$project" => documents.Select(d => Matcher.Project(d, spec.AsBsonDocument)).ToList(),
                "$lookup" => Lookup(collectionOf, documents, spec.AsBsonDocument),
                "$unwind" => Unwind(documents, spec),
                _ => throw new CommandException(40324, "Location40324", $"Unrecognized pipeline stage name: '{stage.Name}'"),
            };
        }
        return documents;
    }

    // Joins on localField/foreignField when given, then runs the sub-pipeline (if any) on the
    // joined documents; a pipeline without localField runs on the whole foreign collection.
    static List<BsonDocument> Lookup(Func<string, List<BsonDocument>> collectionOf, List<BsonDocument> documents, BsonDocument spec)
    {
        var foreign = collectionOf(spec["from"].AsString);
        string? localField = spec.GetValue("localField", BsonNull.Value) is BsonString l ? l.Value : null;
        string? foreignField = spec.GetValue("foreignField", BsonNull.Value) is BsonString f ? f.Value : null;
        var pipeline = spec.GetValue("pipeline", BsonNull.Value) as BsonArray;
        string @as = spec["as"].AsString;

        var results = new List<BsonDocument>();
        foreach (var document in documents)
        {
            var joined = foreign;
            if (localField != null && foreignField != null)
            {
                // An array local value joins on each element; a missing one joins on null,
                // which also matches foreign documents lacking the field.
                var keys = new BsonArray(Matcher.Resolve(document, localField).SelectMany(v => v is BsonArray array ? array : [v]));
                if (keys.Count == 0) keys.Add(BsonNull.Value);
                var condition = new BsonDocument(foreignField, new BsonDocument("$in", keys));
                joined = foreign.Where(d => Matcher.Matches(d, condition)).ToList();
            }
            if (pipeline != null && pipeline.Count > 0) joined = Run(collectionOf, joined, pipeline);

            var output = document.DeepClone().AsBsonDocument;
            Matcher.SetPath(output, @as, new BsonArray(joined.Select(d => d.DeepClone())));
            results.Add(output);
        }
        return results;
    }

    // One document per array element. Missing, null or empty drops the document unless
    // preserveNullAndEmptyArrays is set; then it is kept, without the field when the array is empty.
    // A value that is not an array passes through as it is.
    static List<BsonDocument> Unwind(List<BsonDocument> documents, BsonValue spec)
    {
        string path = spec is BsonDocument options ? options["path"].AsString : spec.AsString;
        bool preserve = spec is BsonDocument o && o.GetValue("preserveNullAndEmptyArrays", false).ToBoolean();
        path = path.TrimStart('$');

        var results = new List<BsonDocument>();
        foreach (var document in documents)
        {
            var value = Matcher.GetPath(document, path);
            if (value is BsonArray array && array.Count > 0)
            {
                foreach (var element in array)
                {
                    var copy = document.DeepClone().AsBsonDocument;
                    Matcher.SetPath(copy, path, element.DeepClone());
                    results.Add(copy);
                }
            }
            else if (value is BsonArray)
            {
                if (!preserve) continue;
                var copy = document.DeepClone().AsBsonDocument;
                Matcher.RemovePath(copy, path);
                results.Add(copy);
            }
            else if (value != null && !value.IsBsonNull || preserve)
            {
                results.Add(document);
            }
        }
        return results;
    }
}
