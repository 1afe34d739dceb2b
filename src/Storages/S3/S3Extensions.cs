using Amazon;
using Amazon.Runtime;
using Amazon.S3;

using Melnoren.Apis.Storages.S3.Abstractions;
using Melnoren.Apis.Storages.S3.Healths;
using Melnoren.Apis.Storages.S3.Options;

using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Melnoren.Apis.Storages.S3;

internal static class S3Extensions
{
    /// <summary>
    /// Khởi tạo một S3 Client theo cấu hình nếu có.
    /// </summary>
    /// <param name="services">Collection IOC</param>
    /// <param name="context">Biến khởi tạo của Host</param>
    public static void AddMelnorenS3(
        this IServiceCollection services,
        WebHostBuilderContext context)
    {
        // Both a missing section and an incomplete one skip S3, leaving IS3StorageProvider
        // unregistered; consumers must handle its absence.
        var configSection = context.Configuration.GetSection("s3");
        if (!configSection.Exists())
            return;

        var s3 = new S3Options(configSection);
        
        if(!s3.IsConfigured) 
            return;

        // Đăng ký S3 Options
        services.AddSingleton(s3);

        // Đắng ký Provider
        services.AddSingleton<IS3StorageProvider>(provider => new S3StorageProvider(s3));

        // Đăng ký HealthCheck

        services.AddHealthChecks()
            .AddS3(s3);
    }

    /// <summary>
    /// Đăng ký HealthCheck S3
    /// </summary>
    /// <param name="options">Cấu hình kết nối hệ thống</param>
    /// <param name="failureStatus">Trạng thái trả ra khi bị lỗi</param>
    /// <param name="tags">Tag nhãn dán</param>
    /// <param name="timeout">Thời gian tồn tại</param>
    private static IHealthChecksBuilder AddS3(
        this IHealthChecksBuilder builder,
        S3Options options,
        HealthStatus? failureStatus = default,
        IEnumerable<string> tags = default,
        TimeSpan? timeout = default)
    {
        // Null failure status, tags and timeout keep the health-check defaults, so an unreachable
        // S3 reports Unhealthy on /health.
        return builder.Add(new HealthCheckRegistration(
            name: "s3",
            _ => new S3HealthCheck(options),
            failureStatus,
            tags,
            timeout));
    }
}
