using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Melnoren.Apis.Tests;

[CollectionDefinition("example")]
public class ExampleCollection : ICollectionFixture<ExampleFixture>
{
}

/// <summary>
/// The example service running as its own process, as its users run it, so the library scans the
/// example's assembly. Server addresses come from the environment run.sh sets. Its console lines
/// are kept for the log checks.
/// </summary>
public sealed class ExampleFixture : IAsyncLifetime
{
    private readonly ConcurrentQueue<string> _lines = new();
    private Process? _process;

    public HttpClient Client { get; private set; } = null!;

    public static string Url => Environment.GetEnvironmentVariable("Urls") ?? "http://127.0.0.1:5080";

    public async Task InitializeAsync()
    {
        _process = await StartAsync(new(), _lines, Url);
        Client = new HttpClient { BaseAddress = new Uri(Url) };
    }

    public Task DisposeAsync()
    {
        Stop(_process);
        Client.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Settings for another instance that takes no messages from the brokers, so it does not
    /// compete with the shared instance for them.
    /// </summary>
    public static Dictionary<string, string> Quiet => new()
    {
        ["kafka__url"] = "",
        ["rabbit__url"] = "",
        ["redis__Url"] = "127.0.0.1:1"
    };

    /// <summary>
    /// Starts another instance, with some settings changed through the environment, and waits
    /// until it answers; the caller stops it.
    /// </summary>
    public static async Task<Process> StartAsync(Dictionary<string, string> environment, ConcurrentQueue<string> lines, string url)
    {
        var folder = Path.Combine(FindRoot(), "example", "bin", "Debug", "net10.0");
        var start = new ProcessStartInfo("dotnet", "Melnoren.Example.dll")
        {
            WorkingDirectory = folder,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        start.Environment["Urls"] = url;
        foreach (var (key, value) in environment) start.Environment[key] = value;

        var process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) lines.Enqueue(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) lines.Enqueue(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        using var client = new HttpClient { BaseAddress = new Uri(url) };
        for (var i = 0; i < 120; i++)
        {
            if (process.HasExited) break;
            try
            {
                if (await client.GetStringAsync("health/ping") == "pong") return process;
            }
            catch (HttpRequestException)
            {
            }
            await Task.Delay(500);
        }
        Stop(process);
        throw new InvalidOperationException("the example did not start:\n" + string.Join("\n", lines));
    }

    /// <summary>
    /// A loopback address on a port nothing listens on now.
    /// </summary>
    public static string FreeUrl()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }

    public static void Stop(Process? process)
    {
        if (process is { HasExited: false }) process.Kill(true);
        process?.WaitForExit(10000);
    }

    /// <summary>
    /// Posts the body as JSON, with the user's bearer token when one is given.
    /// </summary>
    public async Task<HttpResponseMessage> PostAsync(string path, object? body = null, string? token = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = new StringContent(JsonConvert.SerializeObject(body ?? new { }), Encoding.UTF8, "application/json")
        };
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return await Client.SendAsync(request);
    }

    /// <summary>
    /// Posts and reads the JSON answer, which must be a success.
    /// </summary>
    public async Task<JToken> PostJsonAsync(string path, object? body = null, string? token = null)
    {
        var response = await PostAsync(path, body, token);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{path}: {(int)response.StatusCode} {text}");
        return JToken.Parse(text);
    }

    /// <summary>
    /// The JSON log lines written so far.
    /// </summary>
    public List<JObject> Logs() => Parse(_lines);

    public static List<JObject> Parse(IEnumerable<string> lines)
        => lines.Where(x => x.StartsWith('{')).Select(JObject.Parse).ToList();

    /// <summary>
    /// Waits for log lines that match, for the background work (messages, HTTP logs) that
    /// finishes after the request.
    /// </summary>
    public async Task<List<JObject>> WaitForLogsAsync(Func<JObject, bool> predicate, int count = 1, int seconds = 20)
    {
        var found = new List<JObject>();
        for (var i = 0; i < seconds * 5; i++)
        {
            found = Logs().Where(predicate).ToList();
            if (found.Count >= count) break;
            await Task.Delay(200);
        }
        return found;
    }

    /// <summary>
    /// A bearer token of the given user from the sign-in server the example trusts.
    /// </summary>
    public async Task<string> GetTokenAsync(string user)
    {
        var keycloak = Environment.GetEnvironmentVariable("keycloak__url") ?? "http://127.0.0.1:8180";
        using var client = new HttpClient();
        var response = await client.PostAsync($"{keycloak}/realms/melnoren/protocol/openid-connect/token",
            new FormUrlEncodedContent(new Dictionary<string, string> { ["grant_type"] = "password", ["username"] = user }));
        return JObject.Parse(await response.Content.ReadAsStringAsync())["access_token"]!.ToString();
    }

    private static string FindRoot()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder!.FullName, "Melnoren.sln"))) folder = folder.Parent;
        return folder.FullName;
    }
}
