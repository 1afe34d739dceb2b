namespace Melnoren.Apis.Storages.S3.Abstractions;

/// <summary>
/// Files in the bucket named by the "s3" section.
/// </summary>
public interface IS3StorageProvider
{
    Task DeleteAsync(string name, string? version = null);
    Task<MemoryStream> DownloadAsync(string name, string? version = null);
    Task<(string? Name, string? ETag, string? Version)> UploadAsync(string name, Stream stream);
}
