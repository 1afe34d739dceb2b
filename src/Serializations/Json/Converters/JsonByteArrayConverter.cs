/*
 * Writes a byte array as one base64 string, or null, and reads it back.
 */
using Newtonsoft.Json;

namespace Melnoren.Apis.Serializations.Json.Converters;

/// <summary>
/// Bytes as one base64 string.
/// </summary>
public class JsonByteArrayConverter : JsonConverter<byte[]>
{
    public override void WriteJson(JsonWriter writer, byte[]? value, JsonSerializer serializer)
    {
        writer.WriteValue(value is null ? null : Convert.ToBase64String(value));
    }

    public override byte[]? ReadJson(JsonReader reader, Type objectType, byte[]? existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        // Any token other than a string, such as null, reads back as null.
        return reader.Value is string text ? Convert.FromBase64String(text) : null;
    }
}
