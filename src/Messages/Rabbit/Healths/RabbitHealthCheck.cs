/*
 * Probes RabbitMQ for a health check by opening a connection from the injected factory and then a
 * channel on it. If both open, the result is healthy; any exception gives the registration's
 * failure status with the exception.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;
using RabbitMQ.Client;

namespace Melnoren.Apis.Messages.Rabbit.Healths;

internal class RabbitHealthCheck : IHealthCheck
{
    private readonly IConnectionFactory _factory;

    public RabbitHealthCheck(IConnectionFactory factory)
    {
        _factory = factory;
    }

    public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
    {
        // Both opens are synchronous, and this await only lets the method be async.
        await Task.CompletedTask;
        try
        {
            // A fresh connection and channel per probe, closed right after.
            using var connection = _factory.CreateConnection();
            using var channel = connection.CreateModel();
            return HealthCheckResult.Healthy();
        }
        catch (Exception ex)
        {
            return new HealthCheckResult(context.Registration.FailureStatus, exception: ex);
        }
    }
}
