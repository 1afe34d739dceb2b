/*
 * Stores, fetches and deletes objects by key in the one bucket named in S3Options. It uses a
 * single client built at construction with path-style addressing. When a version is given, it is
 * passed to S3 so a specific object version is addressed.
 */
using Amazon.S3;
using Amazon.S3.Model;
using Melnoren.Apis.Storages.S3.Options;
using Melnoren.Apis.Storages.S3.Abstractions;

namespace Melnoren.Apis.Storages.S3
{
    internal class S3StorageProvider : IS3StorageProvider
    {
        private readonly AmazonS3Client _client;
        private readonly S3Options _options;

        public S3StorageProvider(S3Options options)
        {
            _options = options;

            var config = new AmazonS3Config
            {
                ServiceURL = options.Url,
                ForcePathStyle = true
            };

            _client = new AmazonS3Client(options.Access, options.Secret, config);
        }
        public async Task DeleteAsync(string name, string? version = null)
        {
            // An empty version string is treated the same as null, so the current object is
            // deleted.
            if (!string.IsNullOrEmpty(version))
            {
                await _client.DeleteObjectAsync(_options.Bucket, name, version);
            }
            else
            {
                await _client.DeleteObjectAsync(_options.Bucket, name);
            }
        }

        public async Task<MemoryStream> DownloadAsync(string name, string? version = null)
        {
            using var response = await _client.GetObjectAsync(new GetObjectRequest
            {
                BucketName = _options.Bucket,
                Key = name,
                VersionId = version
            });

            var stream = new MemoryStream();

            // The whole object is copied into memory before the response is disposed, because its
            // stream closes with it. The copy is then rewound to position 0 so the caller reads
            // from the start.
            response.ResponseStream.CopyTo(stream);
            stream.Seek(0, SeekOrigin.Begin);

            return stream;
        }

        public async Task<(string? Name, string? ETag, string? Version)> UploadAsync(string name, Stream stream)
        {
            // The stream is uploaded as is, starting from its current position.
            var response = await _client.PutObjectAsync(new PutObjectRequest
            {
                BucketName = _options.Bucket,
                Key = name,
                InputStream = stream
            });

            // The name returned is the key passed in. The ETag and VersionId come straight from
            // the S3 response.
            return (name, response.ETag, response.VersionId);
        }
    }
}
