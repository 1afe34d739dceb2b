/*
 * Probes Redis for a health check by connecting to the configured URL, pinging the default
 * database and disposing of the connection. Success is healthy, and any exception gives the
 * registration's failure status with the exception.
 */
using Melnoren.Apis.Persistences.Redis.Options;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using StackExchange.Redis;

namespace Melnoren.Apis.Persistences.Redis.Healths;

internal class RedisHealthCheck : IHealthCheck
{
    private readonly RedisOptions _options;

    public RedisHealthCheck(RedisOptions options)
    {
        _options = options;
    }

    public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
    {
        try
        {
            // A fresh connection per probe, so the check shares no state with the cache.
            await using var connection = await ConnectionMultiplexer.ConnectAsync(_options.Url!);
            // The ping's round trip shows that the server answers commands, not only that a
            // connection opened.
            await connection.GetDatabase().PingAsync();
            return HealthCheckResult.Healthy();
        }
        catch (Exception ex)
        {
            return new HealthCheckResult(context.Registration.FailureStatus, exception: ex);
        }
    }
}
