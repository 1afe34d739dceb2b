/*
 * Registers an OpenSearch client and a ping-based health check when the opensearch section holds a
 * URL. The client is a singleton, built on first resolution from the shared options. The health
 * check resolves that same client from the container, so it reuses its address and credentials.
 */
using Melnoren.Apis.Persistences.OpenSearch.Options;
using Melnoren.Commons;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using OpenSearch.Client;

namespace Melnoren.Apis.Persistences.OpenSearch;

internal static class OpenSearchExtensions
{
    public static void AddMelnorenOpenSearch(this IServiceCollection services, WebHostBuilderContext context)
    {
        var section = context.Configuration.GetSection(OpenSearchOptions.NAME);
        if (!section.Exists())
        {
            services.AddDistributedMemoryCache();
            return;
        }

        var opensearch = new OpenSearchOptions(section);
        // When the section exists but Url is empty, neither the client nor the health check is
        // registered, so nothing is available for IOpenSearchClient.
        if (opensearch.IsConfigured)
        {
            services.AddSingleton(opensearch);
            services.AddSingleton<IOpenSearchClient>(provider =>
            {
               
                // new Uri throws for a URL that is not absolute. Because this runs inside the
                // factory, such a mistake surfaces on first resolution rather than at startup.
                var settings = new ConnectionSettings(new Uri(opensearch.Url))
                    .BasicAuthentication(opensearch.Username, opensearch.Password);
                
                return new OpenSearchClient(settings);
            });
            
            services.AddHealthChecks().AddOpenSearch();
        }
    }

    /// <summary>
    /// AddOpenSearch
    /// is health check for Open Search
    /// </summary>
    /// <param name="builder"></param>
    /// <param name="failureStatus"></param>
    /// <param name="tags"></param>
    /// <param name="timeout"></param>
    /// <returns></returns>
    private static IHealthChecksBuilder AddOpenSearch(
        this IHealthChecksBuilder builder,
        HealthStatus? failureStatus = default,
        IEnumerable<string>? tags = default,
        TimeSpan? timeout = default) 
    {
        // The check is named opensearch. With the default null failureStatus, a failed ping
        // reports Unhealthy.
        return builder.Add(new HealthCheckRegistration(
            name: "opensearch",
            factory: sp =>
            {
                // Resolving the client here means the health check fails to build if
                // IOpenSearchClient was never registered. That cannot happen, because both are
                // added together above.
                return new Healths.OpenSearchHealthCheck(
                    sp.GetRequiredService<IOpenSearchClient>()
                );
            },
            failureStatus: failureStatus,
            tags: tags,
            timeout: timeout
        ));
    }
}
