/*
 * Writes one log entry as a single JSON line on the console. It starts from a base object built
 * from the level and category name, merges in the current request's tracing, and then merges in
 * the parsed message.
 */
namespace Melnoren.Apis.Logs.Providers;

using Melnoren.Apis.Logs.Providers.Abstractions;
using Melnoren.Apis.Serializations.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

internal class LogFormatProvider : ILogFormatProvider
{
    private readonly IHttpContextAccessor _accessor;

    public LogFormatProvider(IHttpContextAccessor accessor)
    {
        _accessor = accessor;
    }

    public async Task WriteAsync<TState>(string name, LogLevel level, TState state, 
        Exception? exception, Func<TState, Exception?, string> formatter)
    {
        var container = await LogProviderExtensions.CreateMelnorenTracing(level, name, _accessor);

        var request = await LogProviderExtensions.GetAspNetCoreTracing(_accessor);
        
        // Merge combines properties by name: nested objects are merged and plain values replaced,
        // so on a clash the message merged last wins.
        container.Merge(request);

        var message = TryParseMessage(exception, formatter.Invoke(state, exception));
        
        container.Merge(message);
        
        Console.WriteLine(JsonConvert.SerializeObject(container, JsonExtensions.GetMelnorenSerializerSettings()) ?? "");
    }

    /// <summary>
    /// An exception takes precedence, and the formatted text is then ignored. Text from
    /// TracingComponent yields its tracing object, or an empty object if that part is not an
    /// object. Other JSON is wrapped under message. Text that is not JSON, such as "Started",
    /// reaches the catch and becomes {"message":"Started"}.
    /// </summary>
    private static JObject TryParseMessage(Exception? exception, string value)
    {
        try
        {
            if (exception is not null)
            {
                return JObject.FromObject(new
                {
                    message = new
                    {
                        category = "exception",
                        Title = exception.Message,
                        trace = exception.StackTrace        
                    }   
                });
            }

            JToken jToken = JToken.Parse(value);

            if (jToken.Type is JTokenType.Object && jToken["category"]?.Value<string>() is "tracing")
            {
                return jToken["tracing"] as JObject ?? new JObject();
            }
            else
            {
                return JObject.FromObject(new
                {
                    message = jToken,
                });
            }
        }
        catch
        {
            return JObject.FromObject(new
            {
                message = value
            });
        }
    }
}
