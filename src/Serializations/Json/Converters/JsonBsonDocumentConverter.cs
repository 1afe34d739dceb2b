/*
 * Converts a MongoDB BsonDocument to and from Newtonsoft JSON by passing its JSON text straight
 * through rather than mapping each element.
 */
using MongoDB.Bson;
using MongoDB.Bson.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Melnoren.Apis.Serializations.Json.Converters;

/// <summary>
/// A BsonDocument as the plain JSON object it holds (relaxed extended JSON for BSON-only types).
/// </summary>
public class JsonBsonDocumentConverter : JsonConverter<BsonDocument>
{
    public override void WriteJson(Newtonsoft.Json.JsonWriter writer, BsonDocument? value, Newtonsoft.Json.JsonSerializer serializer)
    {
        if (value is null)
        {
            writer.WriteNull();
            return;
        }
        // The text is written raw into the output. In relaxed mode plain numbers stay plain, while
        // an ObjectId becomes an {"$oid": ...} object.
        writer.WriteRawValue(value.ToJson(new JsonWriterSettings { OutputMode = JsonOutputMode.RelaxedExtendedJson }));
    }

    public override BsonDocument? ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, BsonDocument? existingValue, bool hasExistingValue, Newtonsoft.Json.JsonSerializer serializer)
    {
        if (reader.TokenType == Newtonsoft.Json.JsonToken.Null) return null;
        // Loads the whole JSON object and parses its compact text. A token that is not an object
        // makes JObject.Load throw.
        return BsonDocument.Parse(JObject.Load(reader).ToString(Formatting.None));
    }
}
