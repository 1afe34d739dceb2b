/*
 * Checks a service started in-process by TestHost with minimal settings, and the example service
 * started as a separate process by ExampleFixture. The first test reads the health endpoints and
 * captures console output to check the format of the JSON log lines. The second test starts its
 * own example process with an Elastic APM server setting and compares its log lines with those of
 * the shared example, which was started without that setting. The assembly attribute turns off
 * test parallelization, so the tests run one at a time.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melnoren.Apis.Tests;

/// <summary>
/// A service started with the two UseMelnoren calls and only a few settings.
/// </summary>
[Collection("example")]
public class StartTests(ExampleFixture example)
{
    [Fact]
    public async Task Service_starts_answers_health_and_logs_json_lines()
    {
        await using var app = await TestHost.StartAsync(new() { ["service_name"] = "start-test" });
        using var client = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };

        Assert.Equal("pong", await client.GetStringAsync("health/ping"));

        var health = JObject.Parse(await client.GetStringAsync("health"));
        Assert.Equal("Healthy", health["status"]?.ToString());
        // An empty entries object means no health checks are registered with these settings.
        Assert.Empty((JObject)health["entries"]!);

        var lines = TestHost.CaptureConsole(() => app.Services.GetRequiredService<ILogger<StartTests>>().LogWarning("disk almost full"));
        // Other loggers may write during the capture, so the line is picked out by logger name.
        var line = Assert.Single(ExampleFixture.Parse(lines), x => x["logger_name"]?.ToString() == typeof(StartTests).FullName);
        Assert.Equal("WARNING", line["level"]?.ToString());
        Assert.Equal("start-test", line["application_name"]?.ToString());
        Assert.Equal("disk almost full", line["message"]?.ToString());
    }

    [Fact]
    public async Task Elastic_apm_attaches_only_with_its_section()
    {
        var lines = new ConcurrentQueue<string>();
        var url = ExampleFixture.FreeUrl();
        var settings = ExampleFixture.Quiet;
        settings["ElasticApm__ServerUrl"] = "http://127.0.0.1:1";
        var process = await ExampleFixture.StartAsync(settings, lines, url);
        try
        {
            using var client = new HttpClient { BaseAddress = new Uri(url) };
            Assert.Equal("pong", await client.GetStringAsync("health/ping"));
            Assert.Contains(ExampleFixture.Parse(lines), x => x["logger_name"]?.ToString() == "Elastic.Apm");
            // The shared example process, started without the setting, shows no Elastic.Apm log
            // lines.
            Assert.DoesNotContain(example.Logs(), x => x["logger_name"]?.ToString() == "Elastic.Apm");
        }
        finally
        {
            // Stopping the process in finally ends it even when an assertion fails.
            ExampleFixture.Stop(process);
        }
    }
}
