/*
 * Converts a MongoDB ObjectId to and from its JSON string form.
 */
using MongoDB.Bson;
using Newtonsoft.Json;

namespace Melnoren.Apis.Serializations.Json.Converters;

/// <summary>
/// ObjectId as its 24-character hex string.
/// </summary>
public class JsonObjectIdConverter : JsonConverter<ObjectId>
{
    public override void WriteJson(JsonWriter writer, ObjectId value, JsonSerializer serializer)
    {
        writer.WriteValue(value.ToString());
    }

    public override ObjectId ReadJson(JsonReader reader, Type objectType, ObjectId existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        // A token that is not a string, such as null, reads as ObjectId.Empty; a malformed string
        // makes Parse throw.
        return reader.Value is string text ? ObjectId.Parse(text) : ObjectId.Empty;
    }
}
