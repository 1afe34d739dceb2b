// Plain stand-in for a MongoDB server, used only to run the project's code and tests here.
// It answers only what MongoDB.Driver 2.x sends for this project. This file holds the BSON
// comparison order, filter matching, sorting, projection and the update operators.
using System.Text.RegularExpressions;
using MongoDB.Bson;

namespace MongoServer;

public class CommandException(int code, string codeName, string message) : Exception(message)
{
    public int Code { get; } = code;
    public string CodeName { get; } = codeName;
}

public static class Matcher
{
    #region Comparison

    // MongoDB's order across types: null/missing < numbers < strings < documents < arrays
    // < binary < ObjectId < bool < dates < timestamps < regexes.
    static int TypeRank(BsonValue v) => v.BsonType switch
    {
        BsonType.MinKey => 1,
        BsonType.Null or BsonType.Undefined => 2,
        BsonType.Int32 or BsonType.Int64 or BsonType.Double or BsonType.Decimal128 => 3,
        BsonType.String or BsonType.Symbol => 4,
        BsonType.Document => 5,
        BsonType.Array => 6,
        BsonType.Binary => 7,
        BsonType.ObjectId => 8,
        BsonType.Boolean => 9,
        BsonType.DateTime => 10,
        BsonType.Timestamp => 11,
        BsonType.RegularExpression => 12,
        BsonType.MaxKey => 14,
        _ => 13,
    };

    public static int Compare(BsonValue a, BsonValue b)
    {
        int rank = TypeRank(a), other = TypeRank(b);
        if (rank != other) return rank.CompareTo(other);
        switch (rank)
        {
            case 3:
                return CompareNumbers(a, b);
            case 5:
            {
                var x = a.AsBsonDocument;
                var y = b.AsBsonDocument;
                for (int i = 0; i < Math.Min(x.ElementCount, y.ElementCount); i++)
                {
                    // Fields are compared by name and then by value, with the type rank checked
                    // first inside Compare; MongoDB instead compares each field's type before its
                    // name.
                    int c = string.CompareOrdinal(x.GetElement(i).Name, y.GetElement(i).Name);
                    if (c == 0) c = Compare(x[i], y[i]);
                    if (c != 0) return c;
                }
                return x.ElementCount.CompareTo(y.ElementCount);
            }
            case 6:
            {
                var x = a.AsBsonArray;
                var y = b.AsBsonArray;
                for (int i = 0; i < Math.Min(x.Count, y.Count); i++)
                {
                    int c = Compare(x[i], y[i]);
                    if (c != 0) return c;
                }
                return x.Count.CompareTo(y.Count);
            }
            case 7:
            {
                var x = a.AsBsonBinaryData;
                var y = b.AsBsonBinaryData;
                int c = x.Bytes.Length.CompareTo(y.Bytes.Length);
                if (c == 0) c = x.SubType.CompareTo(y.SubType);
                return c != 0 ? c : x.Bytes.AsSpan().SequenceCompareTo(y.Bytes);
            }
            case 8: return a.AsObjectId.CompareTo(b.AsObjectId);
            case 9: return a.AsBoolean.CompareTo(b.AsBoolean);
            case 10: return a.AsBsonDateTime.MillisecondsSinceEpoch.CompareTo(b.AsBsonDateTime.MillisecondsSinceEpoch);
            case 11: return a.AsBsonTimestamp.Value.CompareTo(b.AsBsonTimestamp.Value);
            case 1 or 2 or 14: return 0;
            default: return string.CompareOrdinal(a.ToString(), b.ToString());
        }
    }

    // Numbers compare by value whatever their BSON type.
    static int CompareNumbers(BsonValue a, BsonValue b)
    {
        if (a.IsDecimal128 || b.IsDecimal128)
        {
            try { return a.ToDecimal().CompareTo(b.ToDecimal()); }
            catch (OverflowException) { return a.ToDouble().CompareTo(b.ToDouble()); }
        }
        if (a.IsDouble || b.IsDouble) return a.ToDouble().CompareTo(b.ToDouble());
        return a.ToInt64().CompareTo(b.ToInt64());
    }

    public static bool Equal(BsonValue a, BsonValue b) => Compare(a, b) == 0;

    #endregion

    #region Paths

    // The values a dotted path reaches, walking into arrays of subdocuments as queries do.
    public static List<BsonValue> Resolve(BsonValue root, string path)
    {
        var found = new List<BsonValue>();
        Resolve(root, path.Split('.'), 0, found);
        return found;
    }

    static void Resolve(BsonValue current, string[] parts, int i, List<BsonValue> found)
    {
        if (i == parts.Length)
        {
            found.Add(current);
        }
        else if (current is BsonDocument document)
        {
            if (document.TryGetValue(parts[i], out var next)) Resolve(next, parts, i + 1, found);
        }
        else if (current is BsonArray array)
        {
            if (int.TryParse(parts[i], out int index) && index >= 0 && index < array.Count)
                Resolve(array[index], parts, i + 1, found);
            foreach (var element in array)
                if (element is BsonDocument) Resolve(element, parts, i, found);
        }
    }

    // A query on a field holding an array looks at the array itself and at each element.
    static IEnumerable<BsonValue> Candidates(List<BsonValue> values)
    {
        foreach (var value in values)
        {
            yield return value;
            if (value is BsonArray array)
                foreach (var element in array) yield return element;
        }
    }

    // One value by a plain dotted path (documents by name, arrays by index), or null.
    public static BsonValue? GetPath(BsonDocument document, string path)
    {
        BsonValue? current = document;
        foreach (var part in path.Split('.'))
        {
            current = GetChild(current, part);
            if (current == null) return null;
        }
        return current;
    }

    public static void SetPath(BsonDocument document, string path, BsonValue value)
    {
        foreach (var (parent, key) in Targets(document, path, true, null)) SetChild(parent, key, value);
    }

    public static void RemovePath(BsonDocument document, string path)
    {
        foreach (var (parent, key) in Targets(document, path, false, null)) RemoveChild(parent, key);
    }

    // The places an update path points to, as (document or array, key) pairs. Missing
    // subdocuments are created when create is true. "$[]" means every element of an array and
    // "$[id]" the elements matched by the arrayFilters entry for id.
    static List<(BsonValue Parent, string Key)> Targets(BsonDocument document, string path, bool create, BsonArray? arrayFilters)
    {
        var parts = path.Split('.');
        var current = new List<BsonValue> { document };
        for (int i = 0; i < parts.Length - 1; i++)
        {
            var next = new List<BsonValue>();
            foreach (var parent in current)
            {
                foreach (var key in Keys(parent, parts[i], arrayFilters))
                {
                    var child = GetChild(parent, key);
                    if (child == null)
                    {
                        if (!create) continue;
                        child = new BsonDocument();
                        SetChild(parent, key, child);
                    }
                    if (child is BsonDocument or BsonArray) next.Add(child);
                    else if (create)
                        throw new CommandException(28, "PathNotViable", $"Cannot create field '{parts[i + 1]}' in element {{{key}: {child}}}");
                }
            }
            current = next;
        }
        return current.SelectMany(parent => Keys(parent, parts[^1], arrayFilters).Select(key => (parent, key))).ToList();
    }

    static IEnumerable<string> Keys(BsonValue parent, string part, BsonArray? arrayFilters)
    {
        // A bare "$" segment is returned here as a literal field name, whereas MongoDB's
        // positional operator resolves it to the array index that the query matched.
        if (!part.StartsWith("$[") || parent is not BsonArray array)
        {
            yield return part;
            yield break;
        }
        string id = part[2..^1];
        // The arrayFilters entry for id is written against "id" or "id.field"; match the element
        // by wrapping it as { id: element }.
        var filter = arrayFilters?.Select(f => f.AsBsonDocument)
            .FirstOrDefault(f => f.Names.Any(n => n == id || n.StartsWith(id + ".")));
        for (int i = 0; i < array.Count; i++)
            if (id == "" || (filter != null && Matches(new BsonDocument(id, array[i]), filter)))
                yield return i.ToString();
    }

    static BsonValue? GetChild(BsonValue parent, string key) => parent switch
    {
        BsonDocument document => document.TryGetValue(key, out var value) ? value : null,
        BsonArray array when int.TryParse(key, out int index) && index >= 0 && index < array.Count => array[index],
        _ => null,
    };

    static void SetChild(BsonValue parent, string key, BsonValue value)
    {
        if (parent is BsonDocument document)
        {
            document[key] = value;
            return;
        }
        var array = parent.AsBsonArray;
        int index = int.Parse(key);
        while (array.Count <= index) array.Add(BsonNull.Value);
        array[index] = value;
    }

    // MongoDB leaves a null in place of an unset array element.
    static void RemoveChild(BsonValue parent, string key)
    {
        if (parent is BsonDocument document) document.Remove(key);
        else SetChild(parent, key, BsonNull.Value);
    }

    #endregion

    #region Filters

    public static bool IsOperatorDocument(BsonValue value) =>
        value is BsonDocument document && document.ElementCount > 0 && document.GetElement(0).Name.StartsWith('$');

    public static bool Matches(BsonDocument document, BsonDocument? filter)
    {
        if (filter == null) return true;
        foreach (var element in filter)
        {
            // $expr, $text, $where and any other top-level operator beyond $and, $or, $nor and
            // $comment throw BadValue here, though MongoDB accepts them.
            bool ok = element.Name switch
            {
                "$and" => element.Value.AsBsonArray.All(f => Matches(document, f.AsBsonDocument)),
                "$or" => element.Value.AsBsonArray.Any(f => Matches(document, f.AsBsonDocument)),
                "$nor" => !element.Value.AsBsonArray.Any(f => Matches(document, f.AsBsonDocument)),
                "$comment" => true,
                _ when element.Name.StartsWith('$') =>
                    throw new CommandException(2, "BadValue", $"unknown top level operator: {element.Name}"),
                _ => MatchCondition(Resolve(document, element.Name), element.Value),
            };
            if (!ok) return false;
        }
        return true;
    }

    static bool MatchCondition(List<BsonValue> values, BsonValue condition)
    {
        if (!IsOperatorDocument(condition)) return MatchEquals(values, condition);
        var operators = condition.AsBsonDocument;
        return operators.All(op => MatchOperator(values, op.Name, op.Value, operators));
    }

    static bool MatchEquals(List<BsonValue> values, BsonValue expected)
    {
        if (expected is BsonRegularExpression regex)
        {
            var pattern = ToRegex(regex.Pattern, regex.Options);
            return Candidates(values).Any(v => v.IsString && pattern.IsMatch(v.AsString));
        }
        // null matches a missing field as well as a null one.
        if (expected.IsBsonNull && values.Count == 0) return true;
        return Candidates(values).Any(v => Equal(v, expected));
    }

    static bool MatchOperator(List<BsonValue> values, string name, BsonValue argument, BsonDocument operators)
    {
        switch (name)
        {
            case "$eq": return MatchEquals(values, argument);
            case "$ne": return !MatchEquals(values, argument);
            case "$gt": return MatchRange(values, argument, c => c > 0);
            case "$gte": return MatchRange(values, argument, c => c >= 0);
            case "$lt": return MatchRange(values, argument, c => c < 0);
            case "$lte": return MatchRange(values, argument, c => c <= 0);
            case "$in": return argument.AsBsonArray.Any(x => MatchEquals(values, x));
            case "$nin": return !argument.AsBsonArray.Any(x => MatchEquals(values, x));
            case "$exists": return values.Count > 0 == argument.ToBoolean();
            case "$not": return !MatchCondition(values, argument);
            case "$size": return values.Any(v => v is BsonArray array && array.Count == argument.ToInt32());
            case "$options": return true; // read together with $regex
            case "$regex":
            {
                string options = operators.GetValue("$options", "").AsString;
                var regex = argument is BsonRegularExpression r
                    ? new BsonRegularExpression(r.Pattern, r.Options + options)
                    : new BsonRegularExpression(argument.AsString, options);
                return MatchEquals(values, regex);
            }
            case "$elemMatch":
            {
                var condition = argument.AsBsonDocument;
                // { $elemMatch: { $gt: 1 } } tests the elements themselves; otherwise the
                // elements are subdocuments matched against a filter.
                bool onValues = IsOperatorDocument(condition) && !condition.Names.Any(n => n is "$and" or "$or" or "$nor");
                return values.Any(v => v is BsonArray array && array.Any(e => onValues
                    ? MatchCondition([e], condition)
                    : e is BsonDocument sub && Matches(sub, condition)));
            }
            // Field operators not listed above, such as $all, $type or $mod, reach this error
            // here, whereas MongoDB supports them.
            default:
                throw new CommandException(2, "BadValue", $"unknown operator: {name}");
        }
    }

    // Range operators only compare values of the same type family.
    static bool MatchRange(List<BsonValue> values, BsonValue bound, Func<int, bool> test) =>
        Candidates(values).Any(v => TypeRank(v) == TypeRank(bound) && test(Compare(v, bound)));

    public static Regex ToRegex(string pattern, string options)
    {
        var flags = RegexOptions.CultureInvariant;
        foreach (char option in options)
        {
            flags |= option switch
            {
                'i' => RegexOptions.IgnoreCase,
                'm' => RegexOptions.Multiline,
                's' => RegexOptions.Singleline,
                'x' => RegexOptions.IgnorePatternWhitespace,
                _ => RegexOptions.None,
            };
        }
        // Patterns are compiled by .NET's Regex engine, not the PCRE engine MongoDB uses, so
        // syntax the two treat differently can match differently here.
        return new Regex(pattern, flags);
    }

    #endregion

    #region Sort and projection

    // Stable sort on several keys. An array field sorts by its smallest element ascending and
    // by its largest descending, as MongoDB does.
    public static List<BsonDocument> Sort(IEnumerable<BsonDocument> documents, BsonDocument sort)
    {
        // A non-numeric sort value such as { $meta: "textScore" } is taken as ascending here,
        // whereas MongoDB sorts by that metadata.
        var keys = sort.Select(e => (Path: e.Name, Direction: e.Value.IsNumeric && e.Value.ToDouble() < 0 ? -1 : 1)).ToList();
        return documents.Order(Comparer<BsonDocument>.Create((a, b) =>
        {
            foreach (var (path, direction) in keys)
            {
                int c = Compare(SortKey(a, path, direction), SortKey(b, path, direction));
                if (c != 0) return c * direction;
            }
            return 0;
        })).ToList();
    }

    static BsonValue SortKey(BsonDocument document, string path, int direction)
    {
        var values = Resolve(document, path).SelectMany(v => v is BsonArray array ? array : [v]).ToList();
        // An empty array yields no values and so sorts as null here, whereas MongoDB places an
        // empty array below null in an ascending sort.
        if (values.Count == 0) return BsonNull.Value;
        return values.Aggregate((best, v) => Compare(v, best) * direction < 0 ? v : best);
    }

    // Inclusion or exclusion of fields; _id stays unless excluded. A "$field" string value
    // copies that field (the form the driver uses for renamed fields in $project).
    public static BsonDocument Project(BsonDocument document, BsonDocument? projection)
    {
        if (projection == null || projection.ElementCount == 0) return document;
        static bool Included(BsonValue v) => v.IsBoolean ? v.AsBoolean : !v.IsNumeric || v.ToDouble() != 0;

        // A projection that mixes included and excluded fields other than _id is treated as
        // inclusion here, and its exclusions are skipped, whereas MongoDB rejects it with an
        // error.
        bool inclusion = projection.Any(e => e.Name != "_id" && Included(e.Value)) || projection.All(e => Included(e.Value));
        if (!inclusion)
        {
            var copy = document.DeepClone().AsBsonDocument;
            foreach (var element in projection) RemovePath(copy, element.Name);
            return copy;
        }

        var result = new BsonDocument();
        if (!projection.Contains("_id") && document.Contains("_id")) result["_id"] = document["_id"];
        foreach (var element in projection)
        {
            if (!Included(element.Value)) continue;
            // GetPath does not walk into arrays of subdocuments, so including "a.b" where a is
            // such an array drops a here, whereas MongoDB returns b from each element.
            var value = element.Value is BsonString s && s.Value.StartsWith('$')
                ? GetPath(document, s.Value[1..])
                : GetPath(document, element.Name);
            if (value != null) SetPath(result, element.Name, value.DeepClone());
        }
        return result;
    }

    #endregion

    #region Updates

    // Applies $set, $setOnInsert (only when inserting), $inc, $unset, $push, $addToSet and $pull.
    public static void ApplyOperators(BsonDocument document, BsonDocument update, bool inserting, BsonArray? arrayFilters)
    {
        // Operators run in the order given, with no check for two of them touching the same path,
        // which MongoDB rejects as a conflict. $min, $max, $mul, $rename, $currentDate, $pop and
        // $pullAll hit the default case, though MongoDB supports them.
        foreach (var op in update)
        {
            foreach (var field in op.Value.AsBsonDocument)
            {
                if (op.Name == "$setOnInsert" && !inserting) continue;
                var targets = Targets(document, field.Name, op.Name != "$unset" && op.Name != "$pull", arrayFilters);
                foreach (var (parent, key) in targets)
                {
                    var current = GetChild(parent, key);
                    switch (op.Name)
                    {
                        case "$set" or "$setOnInsert":
                            SetChild(parent, key, field.Value.DeepClone());
                            break;
                        case "$unset":
                            RemoveChild(parent, key);
                            break;
                        case "$inc":
                            // A missing field takes the $inc argument as it stands, even when that
                            // argument is not a number; MongoDB rejects a non-numeric $inc
                            // argument.
                            SetChild(parent, key, current == null ? field.Value : Add(current, field.Value, field.Name));
                            break;
                        case "$push" or "$addToSet":
                        {
                            if (current == null) SetChild(parent, key, current = new BsonArray());
                            if (current is not BsonArray array)
                                throw new CommandException(2, "BadValue", $"The field '{field.Name}' must be an array but is of type {current.BsonType}");
                            // $position, $slice and $sort given beside $each are ignored here,
                            // whereas MongoDB applies them.
                            var items = field.Value is BsonDocument each && each.Contains("$each") ? each["$each"].AsBsonArray : [field.Value];
                            foreach (var item in items)
                                if (op.Name == "$push" || !array.Any(e => Equal(e, item))) array.Add(item.DeepClone());
                            break;
                        }
                        case "$pull":
                        {
                            if (current is not BsonArray array) break;
                            var keep = array.Where(e => !PullMatches(e, field.Value)).ToList();
                            array.Clear();
                            array.AddRange(keep);
                            break;
                        }
                        default:
                            throw new CommandException(9, "FailedToParse", $"Unknown modifier: {op.Name}");
                    }
                }
            }
        }
    }

    // $pull takes a value (removed when equal) or a condition: operators test the elements
    // themselves, a plain document is a filter on subdocument elements.
    static bool PullMatches(BsonValue element, BsonValue condition)
    {
        if (IsOperatorDocument(condition)) return MatchCondition([element], condition);
        if (condition is BsonDocument filter && element is BsonDocument sub) return Matches(sub, filter);
        return Equal(element, condition);
    }

    static BsonValue Add(BsonValue a, BsonValue b, string field)
    {
        if (!a.IsNumeric || !b.IsNumeric)
            throw new CommandException(14, "TypeMismatch", $"Cannot apply $inc to a value of non-numeric type. {{{field}: {a}}}");
        if (a.IsDecimal128 || b.IsDecimal128) return new BsonDecimal128(a.ToDecimal() + b.ToDecimal());
        if (a.IsDouble || b.IsDouble) return a.ToDouble() + b.ToDouble();
        long sum = a.ToInt64() + b.ToInt64();
        return a.IsInt32 && b.IsInt32 && sum is >= int.MinValue and <= int.MaxValue ? (int)sum : sum;
    }

    // The start of an upserted document: the filter's top-level equality fields (plain values,
    // $eq, and those inside a top-level $and).
    public static BsonDocument SeedFromFilter(BsonDocument filter)
    {
        var seed = new BsonDocument();
        void Take(BsonDocument f)
        {
            foreach (var element in f)
            {
                if (element.Name == "$and")
                    foreach (var sub in element.Value.AsBsonArray) Take(sub.AsBsonDocument);
                else if (element.Name.StartsWith('$') || element.Value is BsonRegularExpression) continue;
                else if (IsOperatorDocument(element.Value))
                {
                    if (element.Value.AsBsonDocument.TryGetValue("$eq", out var value)) SetPath(seed, element.Name, value.DeepClone());
                }
                else SetPath(seed, element.Name, element.Value.DeepClone());
            }
        }
        Take(filter);
        return seed;
    }

    #endregion
}
