/*
 * Reads the URL and basic-auth credentials from the opensearch section once, at construction. Only
 * Url decides IsConfigured, so Username and Password may be absent and stay null.
 */
using Melnoren.Commons;
using Microsoft.Extensions.Configuration;

namespace Melnoren.Apis.Persistences.OpenSearch.Options;

internal class OpenSearchOptions
{
    internal const string NAME = "opensearch";
        
    public OpenSearchOptions(IConfigurationSection section)
    {
        Url = section.GetValue<string>(nameof(Url));
        Username = section.GetValue<string>(nameof(Username));
        Password = section.GetValue<string>(nameof(Password));
    }
        
    public string? Url { get; set; }

    public string? Username { get; set; }

    public string? Password { get; set; }

    public bool IsConfigured => Url.IsStringNotEmpty();
}
