/*
 * Sets up the distributed cache. When the redis section is absent it registers an in-memory
 * IDistributedCache. When the section holds a URL it registers a Redis-backed cache, a lazily
 * connected multiplexer and a health check. The same RedisOptions instance feeds the cache, the
 * multiplexer factory and the health check.
 */
using Melnoren.Apis.Persistences.Redis.Options;
using Melnoren.Commons;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using StackExchange.Redis;

namespace Melnoren.Apis.Persistences.Redis;

internal static class RedisExtensions
{
    public static void AddMelnorenRedis(this IServiceCollection services, WebHostBuilderContext context)
    {
        var section = context.Configuration.GetSection(RedisOptions.NAME);
        // Without the section, callers of IDistributedCache still get a working cache that is
        // local to the process.
        if (!section.Exists())
        {
            services.AddDistributedMemoryCache();
            return;
        }

        var redis = new RedisOptions(section);
        // If the section exists but Url is empty, nothing is registered, not even the in-memory
        // cache.
        if (redis.IsConfigured)
        {
            services.AddSingleton(redis);
            services.AddStackExchangeRedisCache(options =>
            {
                options.Configuration = redis.Url;
            });
            // Registered as a singleton, so every resolution shares one connection. It is only
            // attempted when the lazy value is awaited, and a failed attempt is retried by the next.
            services.AddSingleton(provider =>
            {
                return new AsyncLazy<IConnectionMultiplexer>(async () =>
                {
                    return await ConnectionMultiplexer.ConnectAsync(redis.Url);
                }, AsyncLazyFlags.RetryOnFailure);
            });
            services.AddHealthChecks().AddRedis(redis);
        }
    }
        
    /// <summary>
    /// AddRedis
    /// is health check for redis
    /// </summary>
    /// <param name="builder"></param>
    /// <param name="options"></param>
    /// <param name="failureStatus"></param>
    /// <param name="tags"></param>
    /// <param name="timeout"></param>
    /// <returns></returns>
    private static IHealthChecksBuilder AddRedis(
        this IHealthChecksBuilder builder,
        RedisOptions options,
        HealthStatus? failureStatus = default,
        IEnumerable<string>? tags = default,
        TimeSpan? timeout = default)
    {
        // With the default null failureStatus, the registration reports Unhealthy on failure. The
        // factory builds a RedisHealthCheck from the shared options whenever the check is created.
        return builder.Add(new HealthCheckRegistration(
            name: "redis",
            factory: _ =>
            {
                return new Healths.RedisHealthCheck(options);
            },
            failureStatus: failureStatus,
            tags: tags,
            timeout: timeout
        ));
    }
}
