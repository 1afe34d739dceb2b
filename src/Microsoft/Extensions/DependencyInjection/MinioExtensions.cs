/*
 * Registers a singleton storage provider built from the "minio" configuration section, only when
 * that section exists and its required settings are present; otherwise nothing is registered.
 */
using Melnoren.Apis.Storages.Minio;
using Melnoren.Apis.Storages.Minio.Abstractions;
using Melnoren.Apis.Storages.Minio.Options;
using Microsoft.AspNetCore.Hosting;

namespace Microsoft.Extensions.DependencyInjection;

internal static class MinioExtensions
{
    public static void AddMelnorenMinio(this IServiceCollection services, WebHostBuilderContext context)
    {
        var section = context.Configuration.GetSection("minio");
        if (!section.Exists())
        {
            return;
        }

        var minio = new MinioOptions(section);
        // A partly filled section is ignored without error, leaving the provider unregistered.
        if (minio.IsConfigured)
        {
            services.AddSingleton<IMinioStorageProvider>(_ => new MinioStorageProvider(minio));
        }
    }
}
