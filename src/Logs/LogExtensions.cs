/*
 * Registers the colored console logger provider and the JSON log formatter. It also offers helpers
 * that log any object as JSON text at each level, and that build request tracing from an
 * HttpRequest. Request, response and exception records are wrapped in TracingComponent, and
 * LogFormatProvider later parses that payload back out of the message text and merges it into the
 * written line.
 */
namespace Melnoren.Apis.Logs;

using System.Collections.Concurrent;
using Melnoren.Apis.Logs.Loggers;
using Melnoren.Apis.Logs.Models;
using Melnoren.Apis.Logs.Options;
using Melnoren.Apis.Logs.Providers;
using Melnoren.Apis.Logs.Providers.Abstractions;
using Melnoren.Apis.Serializations.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging.Configuration;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

internal static class LogExtensions
{
    public static ILoggingBuilder AddColorConsoleLogger(this ILoggingBuilder builder)
    {
        builder.AddConfiguration();

        // TryAddEnumerable stops repeated calls from registering the provider twice.
        builder.Services.TryAddEnumerable(ServiceDescriptor.Singleton<ILoggerProvider, ColorConsoleLoggerProvider>());

        return builder;
    }

    public static void AddMelnorenLogs(this IServiceCollection services, WebHostBuilderContext context)
    {
        // IHttpContextAccessor must be registered as well, or this singleton cannot be resolved.
        services.AddSingleton<ILogFormatProvider, LogFormatProvider>();
        services.AddSingleton(new LogsOptions(context.Configuration.GetSection("logs")));
    }

    /// <summary>
    /// The value becomes the message text, serialized with the shared settings, so
    /// LogFormatProvider can parse it back as JSON rather than wrapping it as a plain string.
    /// </summary>
    public static void LogJsonCritical(this ILogger logger, object value)
    {
        logger.LogCritical(JsonConvert.SerializeObject(value, JsonExtensions.GetMelnorenSerializerSettings()));
    }

    public static void LogJsonDebug(this ILogger logger, object value)
    {
        logger.LogDebug(JsonConvert.SerializeObject(value, JsonExtensions.GetMelnorenSerializerSettings()));
    }

    public static void LogJsonError(this ILogger logger, object value)
    {
        logger.LogError(JsonConvert.SerializeObject(value, JsonExtensions.GetMelnorenSerializerSettings()));
    }

    public static void LogJsonInformation(this ILogger logger, object value)
    {
        logger.LogInformation(JsonConvert.SerializeObject(value, JsonExtensions.GetMelnorenSerializerSettings()));
    }

    public static void LogJsonTrace(this ILogger logger, object value)
    {
        logger.LogTrace(JsonConvert.SerializeObject(value, JsonExtensions.GetMelnorenSerializerSettings()));
    }

    public static void LogJsonWarning(this ILogger logger, object value)
    {
        logger.LogWarning(JsonConvert.SerializeObject(value, JsonExtensions.GetMelnorenSerializerSettings()));
    }
    
    /// <summary>
    /// Produces a message part and a request part. The message part holds the method, client IP,
    /// trace identifier, protocol, start time and URI; the request part holds the query string and
    /// the arguments.
    /// </summary>
    public static JObject CreateAspNetCoreTracing(this HttpRequest request, IDictionary<string, object>? args = default)
    {
        AspNetCoreTracing tracing = new()
        {
            Message = CreateAspNetCoreMessage(request),
            Request = CreateAspNetCoreRequest(request, args)
        };
        
        return JObject.FromObject(tracing);
    }

    /// <summary>
    /// RequestTime is read from HttpContext.Items and is empty when nothing stored it. The URI
    /// leaves out the query string, which goes into the request part instead.
    /// </summary>
    private static AspNetCoreMessage CreateAspNetCoreMessage(HttpRequest request)
    {
        return new AspNetCoreMessage()
        {
            Method = request.Method,
            Ip = request.GetIp(),
            Correlation = request.HttpContext.TraceIdentifier,
            Protocol = request.Protocol,
            RequestTime = request.HttpContext.Items["RequestTime"]?.ToString() ?? string.Empty,
            Uri = $"{request.Scheme}://{request.Host}{request.Path}",
        };
    }

    /// <summary>
    /// The args are serialized with the shared settings and parsed back into a token, so missing
    /// args give a JSON null payload. Param keeps the leading question mark, or is empty when there
    /// is no query.
    /// </summary>
    public static AspNetCoreRequest CreateAspNetCoreRequest(HttpRequest request, IDictionary<string, object>? args = default)
    {
        return new AspNetCoreRequest()
        {
            Param = request.QueryString.ToString(),
            Payload = JToken.Parse(JsonConvert.SerializeObject(args, JsonExtensions.GetMelnorenSerializerSettings()))
        };
    }
    
    /// <summary>
    /// Headers are checked in a fixed order, the first one present wins, and its value is returned
    /// whole: a header that lists a client and a proxy comes back as the full comma-separated list.
    /// Without any of these headers, the socket's remote address is used, or an empty string if
    /// that is null.
    /// </summary>
    public static string GetIp(this HttpRequest request)
    {
        if (request.Headers.TryGetValue("x-original-forwarded-for", out var value))
        {
            return value;
        }

        if (request.Headers.TryGetValue("x-real-ip", out value))
        {
            return value;
        }

        if (request.Headers.TryGetValue("x-forwarded-for", out value))
        {
            return value;
        }
        
        return request.HttpContext.Connection
            .RemoteIpAddress?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Writes the record on a task-pool thread; its message title is "request" and its request part
    /// is an empty object.
    /// </summary>
    public static async Task LogRequest(this ILogger logger, IHeaderDictionary headers)
    {
        await Task.Factory.StartNew(() =>
        {
            Dictionary<string, object> pairs = new()
            {
                ["message"] = new { title = "request" },
                ["request"] = new object()
            };

            logger.LogJsonInformation(new TracingComponent(pairs));
        });
    }

    /// <summary>
    /// The record carries the title and duration under message, and the value and status under
    /// response.
    /// </summary>
    public static async Task LogResponse(this ILogger logger, IHeaderDictionary headers, int? status,
        object value = default, long duration = 0L)
    {
        await Task.Factory.StartNew(() =>
        {
            Dictionary<string, object> pairs = new()
            {
                ["message"] = new { title = "response", duration },
                ["response"] = new { value, status }
            };

            logger.LogJsonInformation(new TracingComponent(pairs));
        });
    }

    /// <summary>
    /// Logged at Critical, with category "exception" under message and an AspNetCoreException under
    /// content.
    /// </summary>
    public static async Task LogException(this ILogger logger, Exception exception)
    {
        await Task.Factory.StartNew(() =>
        {
            Dictionary<string, object> pairs = new()
            {
                ["message"] = new { category = "exception" },
                ["content"] = new AspNetCoreException(exception)
            };

            logger.LogJsonCritical(new TracingComponent(pairs));
        });
    }
}
