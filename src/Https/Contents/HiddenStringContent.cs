using System.Text;

namespace Melnoren.Apis.Https.Contents;

/// <summary>
/// A body that is sent as usual but logged as an empty object, for secrets such as credentials.
/// </summary>
public class HiddenStringContent : StringContent
{
    public HiddenStringContent(string content, string mediaType = "application/json") : base(content, Encoding.UTF8, mediaType)
    {
    }
}
