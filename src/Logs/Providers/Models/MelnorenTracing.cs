/*
 * Header fields of a structured log entry, serialized by Newtonsoft under the JSON names set in
 * its attributes. The constructor fills the logger name, the trace and span ids, and the level
 * text. The other fields come from initializers run at construction: current time, schema version,
 * current thread name, and the application name from the "service_name" setting or else the
 * machine name.
 */
using System;
using System.Threading;
using Melnoren.Commons;
using Melnoren.Apis.Logs.Constants;
using Melnoren.Apis.Logs.Providers.Converters;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Melnoren.Apis.Logs.Providers.Models;

internal class MelnorenTracing
{
    public MelnorenTracing(string name, string trace, string span, LogLevel level = Microsoft.Extensions.Logging.LogLevel.Information)
    {
        LoggerName = name;
        TraceCode = trace;
        SpanCode = span;
        LogLevel = level.ToReadableString();
    }
    
    [JsonProperty("@timestamp"), JsonConverter(typeof(DateTimeConverter))]
    public DateTime Timestamp { get; init; } = DateTime.Now;
    
    [JsonProperty("@version")]
    public string Version { get; init; } = LogConstants.LOG_VERSION;
    
    [JsonProperty("thread_name")]
    public string ThreadName { get; init; } = Thread.CurrentThread.Name;
    
    [JsonProperty("level")]
    public string LogLevel { get; init; }
    
    [JsonProperty("application_name")]
    public string Application { get; init; } = AppSettings.Instance.Get<string>("service_name") ?? Environment.MachineName;
    
    [JsonProperty("traceId")]
    public string TraceCode { get; init; } = default!;
    
    [JsonProperty("spanId")]
    public string SpanCode { get; init; } = default!;

    [JsonProperty("logger_name")]
    public virtual string LoggerName { get; set; } = default!;


    /// <summary>
    /// It has no JsonProperty, so it is written as "Message", and it defaults to an object with
    /// Category "log".
    /// </summary>
    public object Message { get; set; } = new { Category = "log" };
}
