/*
 * Runs the library's storage providers and search clients against live servers whose addresses
 * come from environment variables. Each test builds a host with TestHost.StartAsync from an
 * in-memory settings dictionary, resolves a provider or client from its services, then checks file
 * round trips or the JSON that /health returns. CreateBucketAsync gives every host a fresh bucket,
 * so the tests share no objects. AssertMissingAsync expects an AmazonS3Exception with 404 from
 * both the S3 and the Minio providers.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Amazon.S3;
using Amazon.S3.Model;
using Melnoren.Apis.Storages.Minio.Abstractions;
using Melnoren.Apis.Storages.S3.Abstractions;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Nest;
using Newtonsoft.Json.Linq;
using OpenSearch.Client;
using Typesense.Setup;

namespace Melnoren.Apis.Tests;

/// <summary>
/// S3 and Minio storage, and the Elasticsearch, OpenSearch and Typesense clients, against the
/// servers whose addresses run.sh exports.
/// </summary>
public class StorageTests
{
    /// <summary>
    /// The two payloads differ, so a download shows which version came back. Their non-ASCII
    /// characters let a byte-for-byte compare also check that UTF-8 content survives the round
    /// trip.
    /// </summary>
    private static readonly byte[] First = Encoding.UTF8.GetBytes("Báo cáo quý 3, bản đầu");
    private static readonly byte[] Second = Encoding.UTF8.GetBytes("Báo cáo quý 3, bản sửa");

    [Fact]
    public async Task S3_provider_uploads_downloads_and_deletes_files_and_their_versions()
    {
        // The first host gets an unversioned bucket, so UploadAsync reports a null version. The
        // await using block disposes this host before the second one starts.
        await using (var app = await TestHost.StartAsync(S3Settings(await CreateBucketAsync(versioned: false))))
        {
            var s3 = app.Services.GetRequiredService<IS3StorageProvider>();

            // UploadAsync returns the name as given, including the slash, along with the ETag and
            // the version.
            var (name, etag, version) = await s3.UploadAsync("reports/q3.txt", new MemoryStream(First));
            Assert.Equal("reports/q3.txt", name);
            Assert.False(string.IsNullOrEmpty(etag));
            Assert.Null(version);
            Assert.Equal(First, (await s3.DownloadAsync("reports/q3.txt")).ToArray());

            await s3.DeleteAsync("reports/q3.txt");
            await AssertMissingAsync(() => s3.DownloadAsync("reports/q3.txt"));
        }

        await using (var app = await TestHost.StartAsync(S3Settings(await CreateBucketAsync(versioned: true))))
        {
            var s3 = app.Services.GetRequiredService<IS3StorageProvider>();

            // Two uploads to the same key in a versioned bucket yield two distinct version ids.
            // DownloadAsync with an id reads that version, and without one reads the latest.
            var first = (await s3.UploadAsync("q3.txt", new MemoryStream(First))).Version;
            var second = (await s3.UploadAsync("q3.txt", new MemoryStream(Second))).Version;
            Assert.False(string.IsNullOrEmpty(first));
            Assert.NotEqual(first, second);
            Assert.Equal(First, (await s3.DownloadAsync("q3.txt", first)).ToArray());
            Assert.Equal(Second, (await s3.DownloadAsync("q3.txt")).ToArray());

            // Deleting a version removes only that one; the latest stays.
            await s3.DeleteAsync("q3.txt", first);
            // A deleted version id fails with the same 404 as a missing key.
            await AssertMissingAsync(() => s3.DownloadAsync("q3.txt", first));
            Assert.Equal(Second, (await s3.DownloadAsync("q3.txt")).ToArray());
        }
    }

    [Fact]
    public async Task Minio_provider_uploads_downloads_and_deletes_files_and_their_versions_in_named_buckets()
    {
        // Both buckets are made through s3__url while the provider talks to minio__url, so the
        // test relies on both addresses reaching the same store.
        var plain = await CreateBucketAsync(versioned: false);
        var versioned = await CreateBucketAsync(versioned: true);
        await using var app = await TestHost.StartAsync(new()
        {
            ["minio:url"] = Env("minio__url"),
            ["minio:access"] = "test",
            ["minio:secret"] = "test",
            ["minio:bucket"] = "unused-default"
        });
        var minio = app.Services.GetRequiredService<IMinioStorageProvider>();

        var (bucket, name, etag, _) = await minio.UploadAsync(plain, "reports/q3.txt", new MemoryStream(First));
        Assert.Equal((plain, "reports/q3.txt"), (bucket, name));
        Assert.False(string.IsNullOrEmpty(etag));
        Assert.Equal(First, (await minio.DownloadAsync(plain, "reports/q3.txt")).ToArray());
        await minio.DeleteAsync(plain, "reports/q3.txt");
        await AssertMissingAsync(() => minio.DownloadAsync(plain, "reports/q3.txt"));

        var first = (await minio.UploadAsync(versioned, "q3.txt", new MemoryStream(First))).version;
        var second = (await minio.UploadAsync(versioned, "q3.txt", new MemoryStream(Second))).version;
        Assert.False(string.IsNullOrEmpty(first));
        Assert.NotEqual(first, second);
        Assert.Equal(First, (await minio.DownloadAsync(versioned, "q3.txt", first)).ToArray());
        await minio.DeleteAsync(versioned, "q3.txt", first);
        await AssertMissingAsync(() => minio.DownloadAsync(versioned, "q3.txt", first));
        Assert.Equal(Second, (await minio.DownloadAsync(versioned, "q3.txt")).ToArray());

        // With ssl on, the client speaks TLS: its first byte opens a handshake record.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        await using var secure = await TestHost.StartAsync(new()
        {
            ["minio:url"] = $"127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}",
            ["minio:access"] = "test",
            ["minio:secret"] = "test",
            ["minio:bucket"] = plain,
            ["minio:ssl"] = "true"
        });
        // The download is started but not awaited, so the client can connect while the test
        // accepts the socket. It is awaited only after the listener stops.
        var download = secure.Services.GetRequiredService<IMinioStorageProvider>().DownloadAsync(plain, "q3.txt");
        using (var socket = await listener.AcceptSocketAsync())
        {
            var opening = new byte[1];
            await socket.ReceiveAsync(opening);
            // A plain HTTP request would start with an ASCII method letter instead.
            Assert.Equal(0x16, opening[0]);
        }
        listener.Stop();
        // The socket closes without a reply, so the pending download fails. Any exception type is
        // accepted because the failure comes from the transport.
        await Assert.ThrowsAnyAsync<Exception>(() => download);
    }

    [Fact]
    public async Task Search_clients_resolve_and_health_follows_their_servers()
    {
        // The port stays a string, both in the settings and when compared with the node's Port.
        var port = Env("typesense__Port");
        // Starting from S3Settings adds an s3 health entry beside the three search entries. Minio
        // has no settings here and so no entry.
        var settings = S3Settings(await CreateBucketAsync(versioned: false));
        settings["elastic:Url"] = Env("elastic__Url");
        settings["opensearch:Url"] = Env("opensearch__Url");
        settings["typesense:Host"] = "127.0.0.1";
        settings["typesense:Port"] = port;
        settings["typesense:Secret"] = "typesense-key";

        await using (var app = await TestHost.StartAsync(settings))
        {
            Assert.NotNull(app.Services.GetService<IElasticClient>());
            Assert.NotNull(app.Services.GetService<IOpenSearchClient>());
            // The Typesense Config is itself a service. Secret becomes ApiKey, and Host and Port
            // become its only node, with protocol http.
            var typesense = app.Services.GetRequiredService<Config>();
            Assert.Equal("typesense-key", typesense.ApiKey);
            var node = Assert.Single(typesense.Nodes);
            Assert.Equal(("127.0.0.1", port, "http"), (node.Host, node.Port, node.Protocol));

            var (status, entries) = await HealthAsync(app);
            Assert.Equal("Healthy", status);
            // Names are sorted before comparing, so the order of the entries in the JSON does not
            // matter.
            Assert.Equal(new[] { "elastic", "opensearch", "s3", "typesense" }, entries.Properties().Select(p => p.Name).Order());
            Assert.All(entries.Properties(), p => Assert.Equal("Healthy", p.Value["status"]?.ToString()));
        }

        // The same sections pointed at a loopback port where nothing listens.
        var dead = $"http://127.0.0.1:{FreePort()}";
        // The chained assignment points three sections at one dead URL. Typesense takes host and
        // port separately, so only the port is copied and its host stays 127.0.0.1.
        settings["s3:url"] = settings["elastic:Url"] = settings["opensearch:Url"] = dead;
        settings["typesense:Port"] = new Uri(dead).Port.ToString();
        await using (var app = await TestHost.StartAsync(settings))
        {
            var (status, entries) = await HealthAsync(app);
            Assert.Equal("Unhealthy", status);
            // Four entries show that unreachable addresses still register every check rather than
            // dropping them.
            Assert.Equal(4, entries.Count);
            Assert.All(entries.Properties(), p => Assert.Equal("Unhealthy", p.Value["status"]?.ToString()));
        }

        // Each section lacks a key it needs: nothing is registered and /health lists no entry.
        await using (var app = await TestHost.StartAsync(new()
        {
            ["s3:url"] = Env("s3__url"), ["s3:access"] = "test", ["s3:secret"] = "test",
            ["minio:url"] = Env("minio__url"), ["minio:access"] = "test", ["minio:secret"] = "test",
            ["elastic:Username"] = "elastic",
            ["opensearch:Username"] = "admin",
            ["typesense:Host"] = "127.0.0.1", ["typesense:Port"] = port
        }))
        {
            // s3 and minio lack a bucket, elastic and opensearch a Url, and typesense its Secret.
            // The host still starts, and each incomplete section registers nothing.
            Assert.Null(app.Services.GetService<IS3StorageProvider>());
            Assert.Null(app.Services.GetService<IMinioStorageProvider>());
            Assert.Null(app.Services.GetService<IElasticClient>());
            Assert.Null(app.Services.GetService<IOpenSearchClient>());
            Assert.Null(app.Services.GetService<Config>());

            var (status, entries) = await HealthAsync(app);
            // With no checks registered, the overall status is Healthy and entries is an empty
            // object.
            Assert.Equal("Healthy", status);
            Assert.Empty(entries);
        }
    }

    /// <summary>
    /// A missing variable stops the test here with its name, instead of putting null into the
    /// settings.
    /// </summary>
    private static string Env(string name) => Environment.GetEnvironmentVariable(name)
        ?? throw new InvalidOperationException($"{name} is not set; run the tests as run.sh does.");

    /// <summary>
    /// Configuration keys nest with a colon, while the environment variables read by Env use a
    /// double underscore, the .NET form of the same separator.
    /// </summary>
    private static Dictionary<string, string?> S3Settings(string bucket) => new()
    {
        ["s3:url"] = Env("s3__url"),
        ["s3:access"] = "test",
        ["s3:secret"] = "test",
        ["s3:bucket"] = bucket
    };

    /// <summary>
    /// A new bucket on the S3 server, with versioning turned on when asked.
    /// </summary>
    private static async Task<string> CreateBucketAsync(bool versioned)
    {
        // ForcePathStyle puts the bucket in the URL path rather than the host name, so a server at
        // a single local address can serve any bucket.
        using var client = new AmazonS3Client("test", "test", new AmazonS3Config { ServiceURL = Env("s3__url"), ForcePathStyle = true });
        // The N format gives 32 lowercase hex digits without hyphens. With the prefix the name has
        // 37 characters and stays within S3 bucket naming rules.
        var bucket = $"test-{Guid.NewGuid():N}";
        await client.PutBucketAsync(bucket);
        if (versioned)
        {
            await client.PutBucketVersioningAsync(new PutBucketVersioningRequest
            {
                BucketName = bucket,
                VersioningConfig = new S3BucketVersioningConfig { Status = VersionStatus.Enabled }
            });
        }
        return bucket;
    }

    private static async Task AssertMissingAsync(Func<Task> download)
    {
        // ThrowsAsync requires exactly AmazonS3Exception, not a subclass. The Minio test uses the
        // same helper, so that provider must raise this type too.
        var error = await Assert.ThrowsAsync<AmazonS3Exception>(download);
        Assert.Equal(HttpStatusCode.NotFound, error.StatusCode);
    }

    private static async Task<(string? Status, JObject Entries)> HealthAsync(WebApplication app)
    {
        // Port 0 was requested, so after StartAsync the first entry of Urls holds the address
        // actually bound.
        using var client = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };
        // The response status code is not checked, only the JSON body, so the same helper reads
        // healthy and unhealthy answers alike.
        var health = JObject.Parse(await (await client.GetAsync("health")).Content.ReadAsStringAsync());
        // The entries property must exist. Without it the cast of a null token throws.
        return (health["status"]?.ToString(), (JObject)health["entries"]!);
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The port is read while the listener holds it, then released, so nothing listens there
        // afterwards.
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
