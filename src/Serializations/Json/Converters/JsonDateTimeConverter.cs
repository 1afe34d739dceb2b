/*
 * Writes DateTime with milliseconds and its kind marker, and reads it back.
 */
using System.Globalization;
using Newtonsoft.Json;

namespace Melnoren.Apis.Serializations.Json.Converters;

/// <summary>
/// DateTime with milliseconds and its offset, the format of the logs.
/// </summary>
public class JsonDateTimeConverter : JsonConverter<DateTime>
{
    /// <summary>
    /// K writes "Z" for UTC, the offset such as "+07:00" for local times, and nothing for
    /// unspecified ones.
    /// </summary>
    private const string FORMAT = "yyyy-MM-ddTHH:mm:ss.fffK";

    public override void WriteJson(JsonWriter writer, DateTime value, JsonSerializer serializer)
    {
        writer.WriteValue(value.ToString(FORMAT, CultureInfo.InvariantCulture));
    }

    public override DateTime ReadJson(JsonReader reader, Type objectType, DateTime existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        // RoundtripKind keeps the kind that the text shows when the reader hands over a string.
        return reader.Value is DateTime time
            ? time
            : DateTime.Parse((string)reader.Value!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
    }
}
