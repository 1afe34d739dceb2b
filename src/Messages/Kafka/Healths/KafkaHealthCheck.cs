/*
 * Probes Kafka for a health check by building an admin client from the producer settings and
 * reading the cluster metadata. Success reports healthy, and any exception reports the
 * registration's failure status with the exception attached.
 */
using Confluent.Kafka;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Melnoren.Apis.Messages.Kafka.Healths;

internal class KafkaHealthCheck : IHealthCheck
{
    private readonly ProducerConfig _config;

    public KafkaHealthCheck(ProducerConfig config)
    {
        _config = config;
    }

    public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
    {
        await Task.CompletedTask;
        try
        {
            // Reading the cluster metadata proves the brokers answer with these credentials,
            // without writing to any topic.
            using var client = new AdminClientBuilder(_config).Build();
            // Waits at most five seconds for the brokers; running out of time counts as a failure
            // through the catch below.
            client.GetMetadata(TimeSpan.FromSeconds(5));
            return HealthCheckResult.Healthy();
        }
        catch (Exception ex)
        {
            return new HealthCheckResult(context.Registration.FailureStatus, exception: ex);
        }
    }
}
