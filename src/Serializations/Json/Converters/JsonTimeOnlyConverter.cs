/*
 * Writes TimeOnly as invariant 24-hour "HH:mm:ss" text and parses the same form back.
 */
using System.Globalization;
using Newtonsoft.Json;

namespace Melnoren.Apis.Serializations.Json.Converters;

/// <summary>
/// TimeOnly as "HH:mm:ss".
/// </summary>
public class JsonTimeOnlyConverter : JsonConverter<TimeOnly>
{
    private const string FORMAT = "HH:mm:ss";

    public override void WriteJson(JsonWriter writer, TimeOnly value, JsonSerializer serializer)
    {
        // Seconds are the finest unit, so 08:05:30.750 is written as "08:05:30".
        writer.WriteValue(value.ToString(FORMAT, CultureInfo.InvariantCulture));
    }

    public override TimeOnly ReadJson(JsonReader reader, Type objectType, TimeOnly existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        // The text must match exactly, so a null token or "8:05" throws.
        return TimeOnly.ParseExact((string)reader.Value!, FORMAT, CultureInfo.InvariantCulture);
    }
}
