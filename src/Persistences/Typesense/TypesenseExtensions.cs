/*
 * Registers a Typesense client and its health check only when the typesense configuration section
 * exists and has both a host and a secret. Otherwise nothing is added. The options object is built
 * once and registered as a singleton. It is then reused to configure the single client node and to
 * build the health-check URL.
 */
using Melnoren.Apis.Persistences.Typesense.Options;
using Melnoren.Commons;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Typesense.Setup;

namespace Melnoren.Apis.Persistences.Typesense;

internal static class TypesenseExtensions
{
    public static void AddMelnorenTypesense(this IServiceCollection services, WebHostBuilderContext context)
    {
        var section = context.Configuration.GetSection(TypesenseOptions.NAME);
        // A missing section leaves no Typesense services registered at all, unlike the Redis
        // setup, which falls back to an in-memory cache.
        if (!section.Exists()) 
            return;
        
        var typesense = new TypesenseOptions(section);
        if (typesense.IsConfigured)
        {
            services.AddSingleton(typesense);
            services.AddTypesenseClient(config =>
            {
                config.ApiKey = typesense.Secret;
                // Exactly one node is configured, taken from Host, Port and Protocol as they were
                // read from configuration.
                config.Nodes = new List<Node>
                {
                    new()
                    {
                        Host = typesense.Host,
                        Port = typesense.Port,
                        Protocol = typesense.Protocol
                    }
                };
            });
            services.AddHealthChecks().AddTypesense(typesense);
        }
    }

    /// <summary>
    ///  AddTypesense
    /// is health check for typesense
    /// </summary>
    /// <param name="builder"></param>
    /// <param name="options"></param>
    /// <returns></returns>
    private static IHealthChecksBuilder AddTypesense(this IHealthChecksBuilder builder, TypesenseOptions options)
    {
        var uri = new UriBuilder
        (
            scheme: options.Protocol,
            host: options.Host,
            port: options.Port.GetInt32(8108),
            pathValue: "health"
        );

        return builder.AddUrlGroup(uri.Uri, "typesense");
    }
}
