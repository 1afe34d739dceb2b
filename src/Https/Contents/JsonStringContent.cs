using System.Text;

namespace Melnoren.Apis.Https.Contents;

/// <summary>
/// A JSON body that keeps its text, so the HTTP log can show it without reading the content.
/// </summary>
public class JsonStringContent : StringContent
{
    private readonly string _json;

    public JsonStringContent(string json) : base(json, Encoding.UTF8, "application/json")
    {
        _json = json;
    }

    public string GetJson() => _json;
}
