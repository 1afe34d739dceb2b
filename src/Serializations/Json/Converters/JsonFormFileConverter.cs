using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace Melnoren.Apis.Serializations.Json.Converters;

/// <summary>
/// Writes an uploaded file as its name, type and length, never its content, so logged request
/// arguments stay small. Files are never read back from JSON.
/// </summary>
public class JsonFormFileConverter : JsonConverter
{
    public override bool CanRead => false;

    public override bool CanConvert(Type objectType) => typeof(IFormFile).IsAssignableFrom(objectType);

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        if (value is not IFormFile file)
        {
            writer.WriteNull();
            return;
        }
        serializer.Serialize(writer, new { file.Name, file.FileName, file.ContentType, file.Length });
    }

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        throw new NotSupportedException();
    }
}
