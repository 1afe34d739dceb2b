/*
 * Reads MinIO connection settings from a configuration section and reports whether the values
 * needed to connect are all present.
 */
using Melnoren.Commons;
using Microsoft.Extensions.Configuration;

namespace Melnoren.Apis.Storages.Minio.Options;

internal class MinioOptions
{
    public MinioOptions(IConfigurationSection section)
    {
        Url = section.GetValue<string>("url");
        Access = section.GetValue<string>("access");
        Secret = section.GetValue<string>("secret");
        // A missing ssl key reads as false, so plain HTTP is used by default.
        Ssl = section.GetValue<bool>("ssl");
        Bucket = section.GetValue<string>("bucket");
    }

    public string Url { get; set; }
    public string Access { get; set; }
    public string Secret { get; set; }
    public bool Ssl { get; set; }
    public string Bucket { get; set; }

    /// <summary>
    /// Ssl is left out because it always has a value; each of the four strings must pass
    /// IsStringNotEmpty.
    /// </summary>
    public bool IsConfigured => Url.IsStringNotEmpty()
                                && Access.IsStringNotEmpty()
                                && Secret.IsStringNotEmpty()
                                && Bucket.IsStringNotEmpty();
}
