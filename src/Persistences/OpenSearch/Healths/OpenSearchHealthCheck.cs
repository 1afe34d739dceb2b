/*
 * Reports OpenSearch health by pinging through the client that OpenSearchExtensions injects. The
 * HTTP status, or any exception, is turned into a health result.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;
using OpenSearch.Client;

namespace Melnoren.Apis.Persistences.OpenSearch.Healths;

internal class OpenSearchHealthCheck : IHealthCheck
{
    #region Readonly 

    private readonly IOpenSearchClient _client;

    #endregion

    #region Constructor 

    public OpenSearchHealthCheck(IOpenSearchClient client)
    {
        _client = client;
    }

    #endregion

    #region Method 

    /// <summary>
    /// CheckHealthAsync
    /// mengengecek apakah Open Search sudeah online atau belum 
    /// </summary>
    /// <param name="context"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The caller's token is passed through, so a cancelled or timed-out check stops here
            // and is caught below.
            var result = await _client.PingAsync(cancellationToken: cancellationToken);
            // Only a status of exactly 200 counts as healthy. Any other code, or no code at all,
            // maps to the registration's failure status.
            return result.ApiCall.HttpStatusCode switch
            {
                200 => HealthCheckResult.Healthy(),
                _ => new HealthCheckResult(context.Registration.FailureStatus)
            };
        }
        catch (Exception exception)
        {
            // Every exception, cancellation included, becomes a failure result that carries the
            // exception instead of escaping.
            return new HealthCheckResult(context.Registration.FailureStatus, exception: exception);
        }
    }

    #endregion
}
