/*
 * Registers S3 storage only when the "s3" section exists and the options report IsConfigured. In
 * that case it registers the options object, a singleton IS3StorageProvider built from them, and
 * an "s3" health check. If either condition fails, none of the three is registered.
 */
#pragma warning disable CS1591
using Melnoren.Apis.Storages.S3;
using Melnoren.Apis.Storages.S3.Abstractions;
using Melnoren.Apis.Storages.S3.Healths;
using Melnoren.Apis.Storages.S3.Options;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.DependencyInjection;

// ReSharper disable CheckNamespace
namespace Microsoft.Extensions.DependencyInjection;

internal static class S3Extensions
{
    public static void AddMelnorenS3(this IServiceCollection services, WebHostBuilderContext context)
    {
        var section = context.Configuration.GetSection("s3");

        if (!section.Exists())
        {
            return;
        }

        var s3 = new S3Options(section);

        if (s3.IsConfigured)
        {
            services.AddSingleton(s3);
            // The factory ignores the provider and closes over s3, so the storage provider and the
            // registered S3Options are the same object.
            services.AddSingleton<IS3StorageProvider>(provider => new S3StorageProvider(s3));
            services.AddHealthChecks().AddS3(s3);
        }
    }

    private static IHealthChecksBuilder AddS3(
        this IHealthChecksBuilder builder,
        S3Options options,
        HealthStatus? failureStatus = default,
        IEnumerable<string>? tags = default,
        TimeSpan? timeout = default)
    {
        // The health check receives the options captured at registration and resolves nothing from
        // the service provider.
        return builder.Add(new HealthCheckRegistration(
            name: "s3", // Unique name for the health check
            sp => new S3HealthCheck(options),
            failureStatus,
            tags,
            timeout)
        );
    }
}
