// Stands in for a MongoDB server's storage and query engine: collections held in memory, find
// filters (implicit equality, dotted paths, $eq $ne $gt $gte $lt $lte $in $nin $regex $exists $and
// $or) and the aggregation stages $match $sort $skip $limit $project $group ($sum) $count.
// Anything else throws MongoStandInException, which the listener answers as a command error.
using MongoDB.Bson;

namespace ObdeNix.AIBridge.StandIn;

/// <summary>
/// Unlike a MongoDB server, data lives only in this object's memory, keyed "database.collection",
/// and is lost with it. Aggregate runs its stages on a copy of the list taken under the lock.
/// </summary>
public sealed class MongoStore
{
    private readonly Dictionary<string, List<BsonDocument>> _collections = new(StringComparer.Ordinal);

    /// <summary>
    /// Adds the documents, giving an ObjectId _id to each one that has none.
    /// </summary>
    public void Insert(string database, string collection, IEnumerable<BsonDocument> documents)
    {
        lock (_collections)
        {
            var key = database + "." + collection;
            if (!_collections.TryGetValue(key, out var list))
                _collections[key] = list = new List<BsonDocument>();
            foreach (var document in documents)
            {
                if (!document.Contains("_id"))
                    document.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
                list.Add(document);
            }
        }
    }

    /// <summary>
    /// Puts the document in place of the one with the same _id.
    /// </summary>
    public void Replace(string database, string collection, BsonDocument document)
    {
        lock (_collections)
        {
            var list = _collections[database + "." + collection];
            list[list.FindIndex(item => item["_id"].Equals(document["_id"]))] = document;
        }
    }

    /// <summary>
    /// Loads {"database": {"collection": [documents]}} (MongoDB extended JSON is allowed).
    /// </summary>
    public void Seed(string path)
    {
        foreach (var database in BsonDocument.Parse(File.ReadAllText(path)))
        {
            foreach (var collection in database.Value.AsBsonDocument)
                Insert(database.Name, collection.Name, collection.Value.AsBsonArray.Select(item => item.AsBsonDocument));
        }
    }

    public List<BsonDocument> Aggregate(string database, string collection, IEnumerable<BsonDocument> pipeline)
    {
        List<BsonDocument> documents;
        lock (_collections)
            documents = _collections.TryGetValue(database + "." + collection, out var list) ? list.ToList() : new List<BsonDocument>();

        foreach (var stage in pipeline)
        {
            if (stage.ElementCount != 1)
                throw new MongoStandInException("A pipeline stage specification object must contain exactly one field.", 40323);
            var argument = stage.GetElement(0).Value;
            // A "$limit" of 0 gives no documents, a negative "$limit" also gives none, and a
            // negative "$skip" gives all of them. MongoDB instead rejects a non-positive $limit or
            // a negative $skip with an error.
            documents = stage.GetElement(0).Name switch
            {
                "$match" => documents.Where(document => Matches(document, argument.AsBsonDocument)).ToList(),
                "$sort" => Sort(documents, argument.AsBsonDocument),
                "$skip" => documents.Skip(argument.ToInt32()).ToList(),
                "$limit" => documents.Take(argument.ToInt32()).ToList(),
                "$project" => documents.Select(document => Project(document, argument.AsBsonDocument)).ToList(),
                "$group" => Group(documents, argument.AsBsonDocument),
                "$count" => (documents.Count == 0) ? documents : new List<BsonDocument> { new(argument.AsString, documents.Count) },
                var name => throw new MongoStandInException($"Unrecognized pipeline stage name: '{name}'", 40324)
            };
        }
        return documents;
    }

    public static bool Matches(BsonDocument document, BsonDocument filter)
    {
        return filter.All(element => element.Name switch
        {
            "$and" => element.Value.AsBsonArray.All(item => Matches(document, item.AsBsonDocument)),
            "$or" => element.Value.AsBsonArray.Any(item => Matches(document, item.AsBsonDocument)),
            var name when name.StartsWith('$') => throw new MongoStandInException($"unknown top level operator: {name}", 2),
            var name => MatchesCondition(Lookup(document, name), element.Value)
        });
    }

    private static bool MatchesCondition(BsonValue? value, BsonValue condition)
    {
        if (condition is BsonRegularExpression regex)
            return MatchesRegex(value, regex);
        if (condition is BsonDocument operators && operators.ElementCount > 0 && operators.GetElement(0).Name.StartsWith('$'))
            return operators.All(item => MatchesOperator(value, item.Name, item.Value, operators));
        return EqualsAny(value, condition);
    }

    private static bool MatchesOperator(BsonValue? value, string name, BsonValue argument, BsonDocument operators)
    {
        return name switch
        {
            "$eq" => EqualsAny(value, argument),
            "$ne" => !EqualsAny(value, argument),
            "$gt" => Candidates(value).Any(item => Compare(item, argument) > 0),
            "$gte" => Candidates(value).Any(item => Compare(item, argument) >= 0),
            "$lt" => Candidates(value).Any(item => Compare(item, argument) < 0),
            "$lte" => Candidates(value).Any(item => Compare(item, argument) <= 0),
            "$in" => argument.AsBsonArray.Any(item => MatchesCondition(value, item)),
            "$nin" => !argument.AsBsonArray.Any(item => MatchesCondition(value, item)),
            "$exists" => (value != null) == argument.ToBoolean(),
            "$regex" => MatchesRegex(value, argument as BsonRegularExpression
                ?? new BsonRegularExpression(argument.AsString, operators.GetValue("$options", string.Empty).AsString)),
            "$options" => true,
            _ => throw new MongoStandInException($"unknown operator: {name}", 2)
        };
    }

    /// <summary>
    /// An array field matches when the array itself or any of its elements does.
    /// </summary>
    private static IEnumerable<BsonValue> Candidates(BsonValue? value)
    {
        if (value == null)
            return Enumerable.Empty<BsonValue>();
        return (value is BsonArray array) ? array.Append(array) : new[] { value };
    }

    private static bool EqualsAny(BsonValue? value, BsonValue argument)
    {
        // A missing field equals null.
        return (value == null) ? argument.IsBsonNull : Candidates(value).Any(item => Compare(item, argument) == 0);
    }

    private static bool MatchesRegex(BsonValue? value, BsonRegularExpression regex)
    {
        var pattern = regex.ToRegex();
        return Candidates(value).Any(item => item.IsString && pattern.IsMatch(item.AsString));
    }

    /// <summary>
    /// Numbers compare as numbers whatever their BSON type; other values only with their own type
    /// (null otherwise, which no comparison matches).
    /// </summary>
    private static int? Compare(BsonValue value, BsonValue argument)
    {
        if (value.IsNumeric && argument.IsNumeric)
            return value.ToDouble().CompareTo(argument.ToDouble());
        return (value.BsonType == argument.BsonType) ? value.CompareTo(argument) : null;
    }

    private static BsonValue? Lookup(BsonValue? value, string path)
    {
        foreach (var part in path.Split('.'))
        {
            value = value switch
            {
                BsonDocument document => document.TryGetValue(part, out var child) ? child : null,
                BsonArray array when int.TryParse(part, out var index) => (index < array.Count) ? array[index] : null,
                BsonArray array => new BsonArray(array.OfType<BsonDocument>().Where(item => item.Contains(part)).Select(item => item[part])),
                _ => null
            };
            if (value == null)
                return null;
        }
        return value;
    }

    private static List<BsonDocument> Sort(List<BsonDocument> documents, BsonDocument keys)
    {
        var comparer = Comparer<BsonDocument>.Create((x, y) =>
        {
            foreach (var key in keys)
            {
                // An array field is compared as a whole here. MongoDB sorts by the array's
                // smallest element when ascending and its largest when descending.
                var a = Lookup(x, key.Name);
                var b = Lookup(y, key.Name);
                // Missing values sort first; numbers compare as numbers, the rest by BSON order.
                var result = (a == null || b == null) ? (a == null ? 0 : 1) - (b == null ? 0 : 1)
                    : (a.IsNumeric && b.IsNumeric) ? a.ToDouble().CompareTo(b.ToDouble())
                    : a.CompareTo(b);
                if (result != 0)
                    return (key.Value.ToInt32() < 0) ? -result : result;
            }
            return 0;
        });
        return documents.OrderBy(document => document, comparer).ToList();
    }

    private static BsonDocument Project(BsonDocument document, BsonDocument specification)
    {
        // _id alone may be included; beside other fields it never makes the projection an inclusion.
        var inclusion = specification.Any(item => !IsFalse(item.Value) && (item.Name != "_id" || specification.ElementCount == 1));
        if (!inclusion)
        {
            var result = document.DeepClone().AsBsonDocument;
            foreach (var item in specification.Where(item => IsFalse(item.Value)))
                SetPath(result, item.Name, null);
            return result;
        }

        var projected = new BsonDocument();
        if (document.Contains("_id") && !(specification.TryGetValue("_id", out var id) && IsFalse(id)))
            projected["_id"] = document["_id"];
        foreach (var item in specification.Where(item => item.Name != "_id" && !IsFalse(item.Value)))
        {
            // A string or document is an expression ("$path"); 1 or true includes the field.
            var value = (item.Value.IsString || item.Value.IsBsonDocument) ? Evaluate(document, item.Value) : Lookup(document, item.Name);
            if (value != null)
                SetPath(projected, item.Name, value);
        }
        // Included fields keep the document's order; new fields come last.
        return new BsonDocument(projected.OrderBy(item => document.IndexOfName(item.Name) is var index and >= 0 ? index : int.MaxValue));
    }

    private static List<BsonDocument> Group(List<BsonDocument> documents, BsonDocument specification)
    {
        // A dictionary keeps its groups in the order they were first seen.
        var groups = new Dictionary<BsonValue, BsonDocument>();
        var accumulators = specification.Where(item => item.Name != "_id").ToList();
        foreach (var document in documents)
        {
            var key = Evaluate(document, specification.GetValue("_id", BsonNull.Value));
            if (!groups.TryGetValue(key, out var group))
            {
                groups[key] = group = new BsonDocument("_id", key);
                foreach (var accumulator in accumulators)
                    group[accumulator.Name] = 0;
            }

            foreach (var accumulator in accumulators)
            {
                var (name, argument) = (accumulator.Value.AsBsonDocument.GetElement(0).Name, accumulator.Value.AsBsonDocument.GetElement(0).Value);
                if (name != "$sum")
                    throw new MongoStandInException($"unknown group operator '{name}'", 15952);
                var value = Evaluate(document, argument);
                if (value.IsNumeric)
                    group[accumulator.Name] = Add(group[accumulator.Name], value);
            }
        }
        // Groups come out in the order they were first seen. MongoDB does not guarantee any order
        // for $group output.
        return groups.Values.ToList();
    }

    private static BsonValue Add(BsonValue a, BsonValue b)
    {
        if (a.IsDouble || b.IsDouble)
            return a.ToDouble() + b.ToDouble();
        var sum = a.ToInt64() + b.ToInt64();
        return (sum is >= int.MinValue and <= int.MaxValue) ? (int) sum : sum;
    }

    /// <summary>
    /// "$path" reads a field, a document is evaluated field by field, anything else is a literal.
    /// </summary>
    private static BsonValue Evaluate(BsonDocument document, BsonValue expression)
    {
        return expression switch
        {
            BsonString text when text.Value.StartsWith('$') => Lookup(document, text.Value[1..]) ?? BsonNull.Value,
            BsonDocument item when item.ElementCount > 0 && item.GetElement(0).Name.StartsWith('$')
                => throw new MongoStandInException($"Unrecognized expression '{item.GetElement(0).Name}'", 168),
            BsonDocument item => new BsonDocument(item.Select(field => new BsonElement(field.Name, Evaluate(document, field.Value)))),
            _ => expression
        };
    }

    private static bool IsFalse(BsonValue value) => value.IsBoolean ? !value.AsBoolean : value.IsNumeric && value.ToDouble() == 0;

    /// <summary>
    /// Sets a dotted path, making the documents on the way; a null value removes it.
    /// </summary>
    private static void SetPath(BsonDocument document, string path, BsonValue? value)
    {
        var parts = path.Split('.');
        foreach (var part in parts[..^1])
        {
            if (!document.TryGetValue(part, out var child) || child is not BsonDocument next)
            {
                if (value == null)
                    return;
                document[part] = next = new BsonDocument();
            }
            document = next;
        }

        if (value == null)
            document.Remove(parts[^1]);
        else
            document[parts[^1]] = value;
    }
}

public sealed class MongoStandInException(string message, int code) : Exception(message)
{
    public int Code { get; } = code;
}
