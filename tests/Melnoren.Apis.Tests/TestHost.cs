using Melnoren.Apis;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;

namespace Melnoren.Apis.Tests;

/// <summary>
/// Starts a service the way its users do, with only the settings a test gives, on a free loopback
/// port.
/// </summary>
public static class TestHost
{
    public static async Task<WebApplication> StartAsync(Dictionary<string, string?> settings, string environment = "Development",
        Action<WebApplication>? configure = null)
    {
        // The test assembly stands for the service's own, so MVC finds the library's controllers
        // through its reference, as it does for a real service.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            EnvironmentName = environment,
            ApplicationName = typeof(TestHost).Assembly.GetName().Name
        });
        builder.Configuration.Sources.Clear();
        builder.Configuration.AddInMemoryCollection(settings);
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.UseMelnoren();

        var app = builder.Build();
        configure?.Invoke(app);
        app.UseMelnoren();
        await app.StartAsync();
        return app;
    }

    /// <summary>
    /// The console lines written while the action runs.
    /// </summary>
    public static List<string> CaptureConsole(Action action)
    {
        var original = Console.Out;
        using var writer = new StringWriter();
        Console.SetOut(writer);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(original);
        }
        return writer.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList();
    }
}
