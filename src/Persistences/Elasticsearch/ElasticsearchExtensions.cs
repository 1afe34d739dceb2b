/*
 * Registers an Elasticsearch client and a ping-based health check when the section named elastic
 * holds a URL. The client is a singleton built lazily from the shared options. The health check
 * resolves that same client instance from the container.
 */
using Melnoren.Apis.Persistences.Elasticsearch.Options;
using Melnoren.Commons;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Nest;

namespace Melnoren.Apis.Persistences.Elasticsearch;

internal static class ElasticsearchExtensions
{
    public static void AddMelnorenElasticsearch(this IServiceCollection services, WebHostBuilderContext context)
    {
        var section = context.Configuration.GetSection(ElasticsearchOptions.NAME);
        if (!section.Exists())
        {
            services.AddDistributedMemoryCache();
            return;
        }

        var elastic = new ElasticsearchOptions(section);
        // A section with an empty Url registers nothing for IElasticClient and adds no health
        // check.
        if (elastic.IsConfigured)
        {
            services.AddSingleton(elastic);
            services.AddSingleton<IElasticClient>(provider =>
            {
                // An address that is not an absolute URI makes new Uri throw. That happens on the
                // first resolution of IElasticClient, not while services are being registered.
                var settings = new ConnectionSettings(new Uri(elastic.Url))
                    .BasicAuthentication(elastic.Username, elastic.Password);
                
                return new ElasticClient(settings);
            });
            
            services.AddHealthChecks().AddElasticsearch();
        }
    }

    /// <summary>
    /// AddElasticsearch
    /// is health check for elasticsearch
    /// </summary>
    /// <param name="builder"></param>
    /// <param name="failureStatus"></param>
    /// <param name="tags"></param>
    /// <param name="timeout"></param>
    /// <returns></returns>
    private static IHealthChecksBuilder AddElasticsearch(
        this IHealthChecksBuilder builder,
        HealthStatus? failureStatus = default,
        IEnumerable<string>? tags = default,
        TimeSpan? timeout = default) 
    {
        // Registered under the name elastic. With the default null failureStatus, a failed ping
        // reports Unhealthy.
        return builder.Add(new HealthCheckRegistration(
            name: "elastic",
            factory: sp =>
            {
                // The client comes from the container, so the check pings with the same settings
                // and credentials as the rest of the application.
                return new Healths.ElasticsearchHealthCheck(
                    sp.GetRequiredService<IElasticClient>()
                );
            },
            failureStatus: failureStatus,
            tags: tags,
            timeout: timeout
        ));
    }
}
