/*
 * Wraps an S3 client aimed at a MinIO-style endpoint to delete, download and upload objects by
 * bucket and key, optionally by version id. The constructor builds the client once from the
 * options, and each method makes a single request through it.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Amazon.S3;
using Amazon.S3.Model;
using Melnoren.Apis.Storages.Minio.Abstractions;
using Melnoren.Apis.Storages.Minio.Options;

namespace Melnoren.Apis.Storages.Minio;

internal class MinioStorageProvider : IMinioStorageProvider
{
    private readonly AmazonS3Client _client;

    public MinioStorageProvider(MinioOptions options)
    {
        // Path-style addressing puts the bucket in the URL path rather than the host name, so a
        // plain host:port endpoint works; the ssl setting picks HTTPS.
        var config = new AmazonS3Config
        {
            ServiceURL = $"{(options.Ssl ? "https" : "http")}://{options.Url}",
            ForcePathStyle = true
        };

        _client = new AmazonS3Client(options.Access, options.Secret, config);
    }

    public async Task DeleteAsync(string bucket, string name, string version = null)
    {
        // A null or empty version deletes without any version id, so an empty string is never sent
        // as one.
        if (string.IsNullOrEmpty(version))
        {
            await _client.DeleteObjectAsync(bucket, name);
        }
        else
        {
            await _client.DeleteObjectAsync(bucket, name, version);
        }
    }

    public async Task<MemoryStream> DownloadAsync(string bucket, string name, string version = null)
    {
        // Disposing the response closes its network stream, so the content must be copied out
        // before this method returns.
        using var obj = await _client.GetObjectAsync(new GetObjectRequest
        {
            BucketName = bucket,
            Key = name,
            VersionId = version
        });


        // The whole object is buffered in memory and rewound to position 0 so the caller reads
        // from the start; the caller owns and disposes it.
        var ms = new MemoryStream();
        obj.ResponseStream.CopyTo(ms);
        ms.Seek(0, SeekOrigin.Begin);

        return ms;
    }

    public async Task<(string bucket, string name, string url, string version)> UploadAsync(string bucket, string name,
        Stream stream)
    {
        var response = await _client.PutObjectAsync(new PutObjectRequest
        {
            BucketName = bucket,
            Key = name,
            InputStream = stream
        });


        // The slot named url receives the ETag from the put response, and version may be null.
        return (bucket, name, response.ETag, response.VersionId);
    }
}
