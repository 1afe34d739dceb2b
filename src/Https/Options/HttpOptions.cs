using Melnoren.Commons;
using Microsoft.Extensions.Configuration;

namespace Melnoren.Apis.Https.Options;

/// <summary>
/// One child of the "http" section: the remote service's base URL and the path its health check
/// probes.
/// </summary>
internal class HttpOptions
{
    public HttpOptions(IConfigurationSection section)
    {
        Url = section.GetValue<string>("url");
        Health = section.GetValue("health", string.Empty);
    }

    public string Url { get; set; }

    public string Health { get; set; }

    public bool IsConfigured => Url.IsStringNotEmpty();
}
