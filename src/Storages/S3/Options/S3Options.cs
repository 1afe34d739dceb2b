/*
 * Holds S3 connection settings read from the url, access, secret, ssl and bucket keys of one
 * configuration section.
 */
using Melnoren.Commons;
using Microsoft.Extensions.Configuration;

namespace Melnoren.Apis.Storages.S3.Options
{
    internal class S3Options
    {
        public S3Options(IConfigurationSection section)
        {
            Url = section.GetValue<string>("url");
            Access = section.GetValue<string>("access");
            Secret = section.GetValue<string>("secret");
            Ssl = section.GetValue<bool>("ssl");
            Bucket = section.GetValue<string>("bucket");
        }
        public string Url { get; set; }
        public string Access { get; set; }
        public string Secret { get; set; }
        public bool Ssl { get; set; }
        public string Bucket { get; set; }
        /// <summary>
        /// A section missing url, access, secret or bucket counts as unconfigured. Ssl plays no
        /// part in this check, and a missing ssl key reads as false.
        /// </summary>
        public bool IsConfigured => Url.IsStringNotEmpty() && Access.IsStringNotEmpty() && Secret.IsStringNotEmpty() && Bucket.IsStringNotEmpty();
    }
}
