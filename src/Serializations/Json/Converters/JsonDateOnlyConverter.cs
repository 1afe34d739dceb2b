using System.Globalization;
using Newtonsoft.Json;

namespace Melnoren.Apis.Serializations.Json.Converters;

/// <summary>
/// DateOnly as "yyyy-MM-dd".
/// </summary>
public class JsonDateOnlyConverter : JsonConverter<DateOnly>
{
    private const string FORMAT = "yyyy-MM-dd";

    public override void WriteJson(JsonWriter writer, DateOnly value, JsonSerializer serializer)
    {
        writer.WriteValue(value.ToString(FORMAT, CultureInfo.InvariantCulture));
    }

    public override DateOnly ReadJson(JsonReader reader, Type objectType, DateOnly existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        // The reader may already have parsed the text as a date.
        return reader.Value is DateTime time
            ? DateOnly.FromDateTime(time)
            : DateOnly.ParseExact((string)reader.Value!, FORMAT, CultureInfo.InvariantCulture);
    }
}
