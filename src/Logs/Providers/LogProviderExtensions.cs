/*
 * Helpers for building structured log entries: readable level names, the per-request tracing
 * object stored by the request filter, and a tracing header with trace and span ids. The ids come
 * from the x-b3-traceid and x-b3-spanid headers when present. Otherwise both fall back to the same
 * 16-character code, built by hashing the request's TraceIdentifier. Header reads and hashing
 * return empty strings when there is no context instead of throwing.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Melnoren.Apis.Logs.Providers.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Melnoren.Apis.Logs.Providers;

internal static class LogProviderExtensions
{
    private const string HEX_CHARS = "0123456789abcdef";
    private const int HEX_LENGTH = 16;
    public static string ToReadableString(this LogLevel level) => level switch
    {
        LogLevel.Trace => "TRACE",
        LogLevel.Debug => "DEBUG",
        LogLevel.Information => "INFO",
        LogLevel.Warning => "WARNING",
        LogLevel.Error => "ERROR",
        LogLevel.Critical => "CRITICAL",
        _ => "NONE"
    };
    
    public static async ValueTask<JObject> GetAspNetCoreTracing(this IHttpContextAccessor accessor)
    {
        await ValueTask.CompletedTask;
        
        if (accessor.HttpContext is null) return JObject.FromObject(new {});
        
        // Anything other than a JObject under "AspNetCoreTracing", including a missing item,
        // yields an empty object.
        return accessor.HttpContext.Items["AspNetCoreTracing"] is not JObject obj ? JObject.FromObject(new{}) : obj;
    }

    public static async
        ValueTask<JObject> CreateMelnorenTracing(this LogLevel level, string name, IHttpContextAccessor accessor)
    {
        await ValueTask.CompletedTask;
        
        var melnorenTracing = new MelnorenTracing(name, accessor.GetTraceCode(), accessor.GetSpanCode(), level);

        return JObject.FromObject(melnorenTracing);
    }

    public static string GetSpanExportable(this IHttpContextAccessor accessor)
    {
        return accessor.GetHeader("x-span-export") ?? "false";
    }
    
    public static string GetSpanCode(this IHttpContextAccessor accessor)
    {
        return accessor.GetHeader("x-b3-spanid") ?? accessor.GetCode();
    }

    public static string GetTraceCode(this IHttpContextAccessor accessor)
    {
        return accessor.GetHeader("x-b3-traceid") ?? accessor.GetCode();
    }


    /// <summary>
    /// With no context or headers this returns an empty string, but with a context and no such
    /// header it returns null through the default StringValues conversion, and only null triggers
    /// the callers' fallback; several values are joined with commas.
    /// </summary>
    private static string GetHeader(this IHttpContextAccessor accessor, string key)
    {
        try
        {
            var value = accessor?.HttpContext?.Request?.Headers?.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
            return value is null ? string.Empty : value.Value.Value;
        }
        catch
        {
            return string.Empty;
        }
    }

    public static string GetCorrelation(this IHttpContextAccessor accessor)
    {
        return accessor?.HttpContext?.TraceIdentifier ?? string.Empty;
    }

    private static string GetCode(this IHttpContextAccessor accessor)
    {
        if (accessor == null) return string.Empty;
        var traceId = accessor.GetCorrelation();
        return HashString(traceId ?? "").ToLower();
    }

    /// <summary>
    /// Keeps the first 16 SHA-256 bytes and maps each to one hex digit by its value mod 16, so byte
    /// 0xAB (171) gives 171 % 16 = 11, which is 'b'; empty input gives an empty string.
    /// </summary>
    private static string HashString(string text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var hashBytes = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text));
        var hexDigest = hashBytes
            .Take(HEX_LENGTH)
            .Select(x => HEX_CHARS[x % HEX_CHARS.Length]);
        return string.Concat(hexDigest);
    }
}
