/*
 * Adds logging registrations and JSON logging helpers. The LogJson* methods serialize any object
 * with the shared serializer settings and log the text at the matching level.
 * CreateAspNetCoreTracing gathers request details into a JObject: method, client IP, trace
 * identifier, protocol, the RequestTime item, URI, query string and a serialized argument map.
 * LogRequest, LogResponse and LogException wrap their data in a TracingComponent dictionary. Each
 * logs it through LogJsonInformation or LogJsonCritical on a task started with
 * Task.Factory.StartNew, and that task is awaited.
 */
using Melnoren.Apis.Logs.Loggers;
using Melnoren.Apis.Logs.Models;
using Melnoren.Apis.Logs.Providers;
using Melnoren.Apis.Logs.Providers.Abstractions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Extensions.Logging;

internal static class LogExtensions
{
    public static ILoggingBuilder AddColorConsoleLogger(this ILoggingBuilder builder)
    {
        // Lets logger providers bind their settings from logging configuration.
        builder.AddConfiguration();

        // TryAddEnumerable skips the registration if this provider type is already present, so
        // calling this twice adds no second console provider.
        builder.Services.TryAddEnumerable(ServiceDescriptor
            .Singleton<ILoggerProvider, ColorConsoleLoggerProvider>());
        return builder;
    }

    public static void AddMelnorenLogs(this IServiceCollection services, WebHostBuilderContext c)
    {
        services.AddSingleton<ILogFormatProvider, LogFormatProvider>();
    }

    public static void LogJsonCritical(this ILogger logger, object value)
        => logger.LogCritical(JsonConvert.SerializeObject(value, JsonExtensions.GetMelnorenSerializerSettings()));

    public static void LogJsonDebug(this ILogger logger, object value)
        => logger.LogDebug(JsonConvert.SerializeObject(value, JsonExtensions.GetMelnorenSerializerSettings()));

    public static void LogJsonError(this ILogger logger, object value)
        => logger.LogError(JsonConvert.SerializeObject(value, JsonExtensions.GetMelnorenSerializerSettings()));

    public static void LogJsonInformation(this ILogger logger, object value)
        => logger.LogInformation(JsonConvert.SerializeObject(value, JsonExtensions.GetMelnorenSerializerSettings()));

    public static void LogJsonTrace(this ILogger logger, object value)
        => logger.LogTrace(JsonConvert.SerializeObject(value, JsonExtensions.GetMelnorenSerializerSettings()));

    public static void LogJsonWarning(this ILogger logger, object value)
        => logger.LogWarning(JsonConvert.SerializeObject(value, JsonExtensions.GetMelnorenSerializerSettings()));

    /// <summary>
    /// Each call builds the message and request parts, then converts them to a JObject for
    /// embedding in log entries.
    /// </summary>
    public static JObject CreateAspNetCoreTracing(this HttpRequest request,
        IDictionary<string, object>? args = null) =>
        JObject.FromObject(new AspNetCoreTracing
        {
            Message = CreateAspNetCoreMessage(request),
            Request = CreateAspNetCoreRequest(request, args)
        });

    /// <summary>
    /// RequestTime is empty when no earlier step stored it in HttpContext.Items. Uri omits the
    /// query string, which is recorded separately as Param.
    /// </summary>
    private static AspNetCoreMessage CreateAspNetCoreMessage(HttpRequest request)
        => new()
        {
            Method = request.Method,
            Ip = GetIp(request),
            Correlation = request.HttpContext.TraceIdentifier,
            Protocol = request.Protocol,
            RequestTime = request.HttpContext.Items["RequestTime"]?.ToString() ?? string.Empty,
            Uri = $"{request.Scheme}://{request.Host}{request.Path}"
        };


    /// <summary>
    /// The args are serialized and parsed back to get a JToken with the shared settings applied.
    /// Null args serialize to "null" and give a JSON null payload.
    /// </summary>
    public static AspNetCoreRequest CreateAspNetCoreRequest(HttpRequest request,
        IDictionary<string, object>? args = null) => new()
    {
        Param = request.QueryString.ToString(),
        Payload = JToken.Parse(JsonConvert.SerializeObject(args, JsonExtensions.GetMelnorenSerializerSettings()))
    };

    /// <summary>
    /// The headers are checked in this order and the first one present wins. Its value is returned
    /// unparsed, so x-forwarded-for may hold several comma-separated addresses. Without these
    /// headers the connection's remote address is used, or an empty string.
    /// </summary>
    public static string GetIp(this HttpRequest request)
    {
        if (request.Headers.TryGetValue("x-original-forwarded-for", out var header) ||
            request.Headers.TryGetValue("x-real-ip", out header) ||
            request.Headers.TryGetValue("x-forwarded-for", out header))
        {
            return header!;
        }

        return request.HttpContext.Connection.RemoteIpAddress?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// The "request" entry is always an empty object. The entry is built and logged on a
    /// thread-pool task, and awaiting it makes the caller wait for the write.
    /// </summary>
    public static async Task LogRequest(this ILogger logger, IHeaderDictionary headers) => await Task.Factory
        .StartNew(() =>
        {
            logger.LogJsonInformation(new TracingComponent(new Dictionary<string, object?>
                {
                    { "message", new { Type = "request" } },
                    { "request", new object() }
            }));
        });

    /// <summary>
    /// Status and value are logged as given. Duration stays 0 unless the caller passes it.
    /// </summary>
    public static async Task LogResponse(this ILogger logger, IHeaderDictionary headers, int? status,
        object? value = null, long duration = 0) => await Task.Factory
        .StartNew(() =>
        {
            logger.LogJsonInformation(new TracingComponent(new Dictionary<string, object?>
            {
                { "message", new { Type = "response", Duration = duration } },
                { "response", new
                    {
                            Value = value,
                            Status = status
                        } }
            }));
        });


    /// <summary>
    /// Exceptions are logged at Critical level, wrapped in AspNetCoreException under the "content"
    /// key.
    /// </summary>
    public static async Task LogException(this ILogger logger, Exception exception) => await Task.Factory.StartNew(
        () =>
        {
            logger.LogJsonCritical(new TracingComponent(new Dictionary<string, object?>
            {
                { "message", new { Type = "exception" } },
                { "content", new AspNetCoreException(exception) }
            }));
        });
}
