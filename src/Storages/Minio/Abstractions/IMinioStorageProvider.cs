namespace Melnoren.Apis.Storages.Minio.Abstractions;

/// <summary>
/// Files in any bucket of the server named by the "minio" section.
/// </summary>
public interface IMinioStorageProvider
{
    Task DeleteAsync(string bucket, string name, string version = null);
    Task<MemoryStream> DownloadAsync(string bucket, string name, string version = null);
    Task<(string bucket, string name, string url, string version)> UploadAsync(string bucket, string name, Stream stream);
}
