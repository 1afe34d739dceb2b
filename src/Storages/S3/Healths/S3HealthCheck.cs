/*
 * Reports whether the configured S3-compatible storage is reachable by listing objects in the
 * configured bucket with the stored credentials. The client config is built once, while a new
 * client is created and disposed on each check. ForcePathStyle places the bucket in the URL path
 * rather than the host name.
 */
using Amazon.S3;
using Melnoren.Apis.Storages.S3.Options;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Melnoren.Apis.Storages.S3.Healths
{
    internal class S3HealthCheck : IHealthCheck
    {
        private readonly S3Options _options;
        private readonly AmazonS3Config _config;

        public S3HealthCheck(S3Options options)
        {
            _options = options;

            _config = new AmazonS3Config()
            {
                ServiceURL = _options.Url,
                ForcePathStyle = true
            };
        }
        public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
        {
            try
            {
                using (var client = new AmazonS3Client(_options.Access, _options.Secret, _config))
                {
                    await client.ListObjectsAsync(_options.Bucket, cancellationToken);
                    return HealthCheckResult.Healthy();
                }
            }
            catch (Exception ex)
            {
                // Any exception, including cancellation, becomes the registration's configured
                // failure status with the exception attached.
                return new HealthCheckResult(context.Registration.FailureStatus, exception: ex);
            }
        }
    }
}
