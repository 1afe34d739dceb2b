/*
 * Holds the single Redis setting, the URL, read once from the redis section. A non-empty Url is
 * all that counts as configured.
 */
using Melnoren.Commons;
using Microsoft.Extensions.Configuration;

namespace Melnoren.Apis.Persistences.Redis.Options;

internal class RedisOptions
{
    internal const string NAME = "redis";
        
    public RedisOptions(IConfigurationSection section)
    {
        Url = section.GetValue<string>(nameof(Url));
    }
        
    public string? Url { get; set; }

    public bool IsConfigured => Url.IsStringNotEmpty();
}
