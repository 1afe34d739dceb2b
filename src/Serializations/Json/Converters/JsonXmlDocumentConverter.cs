using System.Xml;
using Newtonsoft.Json;

namespace Melnoren.Apis.Serializations.Json.Converters;

/// <summary>
/// An XmlDocument as its XML text, so a logged XML payload stays readable.
/// </summary>
public class JsonXmlDocumentConverter : JsonConverter<XmlDocument>
{
    public override void WriteJson(JsonWriter writer, XmlDocument? value, JsonSerializer serializer)
    {
        writer.WriteValue(value?.OuterXml);
    }

    public override XmlDocument? ReadJson(JsonReader reader, Type objectType, XmlDocument? existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        if (reader.Value is not string xml) return null;
        var document = new XmlDocument();
        document.LoadXml(xml);
        return document;
    }
}
