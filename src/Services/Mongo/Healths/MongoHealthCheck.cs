/*
 * Probes MongoDB for a health check by sending a ping command to the injected database. An answer
 * reports healthy, and any exception, including cancellation through the token, reports the
 * registration's failure status with the exception.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Melnoren.Apis.Services.Mongo.Healths
{
    internal class MongoHealthCheck : IHealthCheck
    {
        private readonly IMongoDatabase _database;

        public MongoHealthCheck(IMongoDatabase database)
        {
            _database = database;
        }

        public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
        {
            try
            {
                // A ping answers only when the server is reachable, without touching any data.
                await _database.RunCommandAsync<BsonDocument>(new BsonDocument("ping", 1), cancellationToken: cancellationToken);
                return HealthCheckResult.Healthy();
            }
            catch (Exception ex)
            {
                // FailureStatus is the status set when the check was registered, and the exception
                // is kept for the report.
                return new HealthCheckResult(context.Registration.FailureStatus, exception: ex);
            }
        }
    }
}
