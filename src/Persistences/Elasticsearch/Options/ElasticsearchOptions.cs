/*
 * Reads the Elasticsearch URL and basic-auth credentials once from the section named elastic. Only
 * Url decides IsConfigured, so the credentials may stay null.
 */
using Melnoren.Commons;
using Microsoft.Extensions.Configuration;

namespace Melnoren.Apis.Persistences.Elasticsearch.Options;

internal class ElasticsearchOptions
{
    internal const string NAME = "elastic";
        
    public ElasticsearchOptions(IConfigurationSection section)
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
