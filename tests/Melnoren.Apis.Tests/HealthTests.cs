/*
 * Starts a host with different backend settings and reads its health answer, once with every
 * backend reachable and once with every backend pointed at a closed port. The `entries` object of
 * that answer is keyed by backend name, and each entry's `status` is compared. The backend
 * addresses come from the same environment variables the example process reads, with local
 * defaults.
 */
using Newtonsoft.Json.Linq;

namespace Melnoren.Apis.Tests;

/// <summary>
/// One health entry per configured backend, Healthy while it answers.
/// </summary>
[Collection("example")]
public class HealthTests
{
    private static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) ?? fallback;

    /// <summary>
    /// Disposing the host when this returns means each call gets a fresh host built only from the
    /// given settings. The `entries` object is returned as it is, so callers can check both its
    /// names and its statuses.
    /// </summary>
    private static async Task<JObject> GetEntriesAsync(Dictionary<string, string?> settings)
    {
        await using var app = await TestHost.StartAsync(settings);
        using var client = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };
        var response = await client.GetAsync("health");
        return (JObject)JObject.Parse(await response.Content.ReadAsStringAsync())["entries"]!;
    }

    [Fact]
    public async Task Entries_are_healthy_while_their_servers_answer_and_unhealthy_when_not()
    {
        var live = await GetEntriesAsync(new()
        {
            ["mongo:ConnectionString"] = Env("mongo__ConnectionString", "mongodb://127.0.0.1:27117"),
            ["mongo:Database"] = "health",
            ["redis:Url"] = Env("redis__Url", "127.0.0.1:6390"),
            ["kafka:url"] = Env("kafka__url", "127.0.0.1:9092"),
            ["kafka:protocol"] = "Plaintext",
            ["rabbit:url"] = "127.0.0.1",
            ["rabbit:port"] = Env("rabbit__port", "5672"),
            ["rabbit:username"] = "guest",
            ["rabbit:password"] = "guest",
            ["http:example:url"] = ExampleFixture.Url,
            ["http:example:health"] = "health/ping"
        });
        // The names are sorted before comparing, so the order the host writes them in does not
        // matter. The HTTP backend configured under `http:example` shows up as `ms-example`.
        Assert.Equal(["kafka", "mongo", "ms-example", "rabbit", "redis"], live.Properties().Select(x => x.Name).Order());
        Assert.All(live.Properties(), x => Assert.Equal("Healthy", x.Value["status"]?.ToString()));

        var dead = ExampleFixture.FreeUrl().Replace("http://", "");
        var down = await GetEntriesAsync(new()
        {
            ["mongo:ConnectionString"] = $"mongodb://{dead}/?serverSelectionTimeoutMS=1000&connectTimeoutMS=1000",
            ["mongo:Database"] = "health",
            ["redis:Url"] = dead,
            ["kafka:url"] = dead,
            ["kafka:protocol"] = "Plaintext",
            ["rabbit:url"] = "127.0.0.1",
            ["rabbit:port"] = dead.Split(':')[1],
            ["rabbit:username"] = "guest",
            ["rabbit:password"] = "guest",
            ["http:example:url"] = $"http://{dead}"
        });
        // No `health` path is set for `http:example` here, yet five entries are still expected, so
        // the HTTP backend gets an entry from its URL alone.
        Assert.Equal(5, down.Count);
        Assert.All(down.Properties(), x => Assert.Equal("Unhealthy", x.Value["status"]?.ToString()));
    }
}
