/*
 * Reports Elasticsearch health by pinging through the injected IElasticClient. The HTTP status, or
 * any exception, is mapped to a health result.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Nest;

namespace Melnoren.Apis.Persistences.Elasticsearch.Healths;

internal class ElasticsearchHealthCheck : IHealthCheck
{
    #region Readonly 

    private readonly IElasticClient _client;

    #endregion

    #region Constructor 

    public ElasticsearchHealthCheck(IElasticClient client)
    {
        _client = client;
    }

    #endregion

    #region Method 

    /// <summary>
    /// CheckHealthAsync
    /// mengengecek apakah Elasticsearch sudeah online atau belum 
    /// </summary>
    /// <param name="context"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The health-check token is passed along, so cancellation or timeout ends the ping and
            // is handled by the catch below.
            var result = await _client.PingAsync(ct: cancellationToken);
            // Only an exact 200 is healthy. Other codes, or a missing code, use the registration's
            // failure status.
            return result.ApiCall.HttpStatusCode switch
            {
                200 => HealthCheckResult.Healthy(),
                _ => new HealthCheckResult(context.Registration.FailureStatus)
            };
        }
        catch (Exception exception)
        {
            // Exceptions of any kind, including cancellation, become a failure result that carries
            // the exception.
            return new HealthCheckResult(context.Registration.FailureStatus, exception: exception);
        }
    }

    #endregion
}
