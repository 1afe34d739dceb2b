/*
 * Small replacement for the Typesense client package, used only so the project's code runs here.
 * It holds only the client config (API key and nodes) and registers it in the container.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Typesense.Setup;

public class Config
{
    public string? ApiKey { get; set; }
    public List<Node> Nodes { get; set; } = new();
}

public class Node
{
    public string? Host { get; set; }
    public string? Port { get; set; }
    public string? Protocol { get; set; }
}

public static class TypesenseExtensions
{
    public static IServiceCollection AddTypesenseClient(this IServiceCollection services, Action<Config> config)
    {
        var built = new Config();
        config(built);
        services.AddSingleton(built);
        return services;
    }
}
