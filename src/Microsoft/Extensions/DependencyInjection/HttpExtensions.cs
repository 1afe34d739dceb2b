/*
 * Registers named HTTP clients from the "http" configuration section. Each configured entry gets a
 * plain client, a "-log" client whose primary handler is MelnorenHttpHandler, and a URL health
 * check, and every concrete MelnorenHttpClient subclass in the entry assembly is registered for
 * injection. The remaining helpers turn request and response content into a loggable form, write
 * HTTP log entries, and read tracing headers from the current request, falling back to a code
 * hashed from the request's trace identifier.
 */
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Melnoren.Apis;
using Melnoren.Apis.Https;
using Melnoren.Apis.Https.Contents;
using Melnoren.Apis.Https.Handlers;
using Melnoren.Apis.Https.Models;
using Melnoren.Apis.Https.Options;
using Melnoren.Apis.Logs.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Microsoft.Extensions.DependencyInjection;

internal static class HttpExtensions
{
    private const string HEX_CHARS = "0123456789abcdef";
    /// <summary>
    /// Number of hash bytes kept, and so the length of the generated code, since each byte becomes
    /// one hex character.
    /// </summary>
    private const int HEX_LENGTH = 16;

    public static void AddMelnorenHttps(this IServiceCollection services, WebHostBuilderContext context)
    {
        var section = context.Configuration.GetSection("http");
        // Without the section nothing is registered: no "default" client and no MelnorenHttpClient
        // types.
        if (!section.Exists())
        {
            return;
        }

        // Each child key becomes a client name; ConfigureDefault registers the "default" client as
        // a side effect and passes the map through unchanged.
        var maps= section
            .GetChildren()
            .ToDictionary(x => x.Key, x => new HttpOptions(x))
            .ConfigureDefault(services);

        // The same dictionary is shared as a singleton, unconfigured entries included.
        services.AddSingleton(provider => maps);
        services.AddTransient<MelnorenHttpHandler>();

        foreach (var (name, http) in maps)
        {
            // Unconfigured entries stay in the shared map but get no clients and no health check.
            if (!http.IsConfigured)
            {
                continue;
            }

            services.AddHttpClient(name, options =>
            {
                // new Uri throws if the configured Url is not an absolute URI.
                options.BaseAddress = new Uri(http.Url);
            });

            services.AddHttpClient($"{name}-log", options =>
            {
                options.BaseAddress = new Uri(http.Url);
            }).ConfigurePrimaryHttpMessageHandler<MelnorenHttpHandler>();

            services.AddHealthChecks()
                .AddUrlGroup(http.Url.AppendUri(http.Health), $"ms-{name}");
        }

        services.AddMelnorenHttpClients();
    }

    private static Dictionary<string, HttpOptions> ConfigureDefault(this Dictionary<string, HttpOptions> maps, IServiceCollection services)
    {
        services.AddHttpClient("default").ConfigurePrimaryHttpMessageHandler<MelnorenHttpHandler>();
        return maps;
    }

    private static void AddMelnorenHttpClients(
        this IServiceCollection services)
    {
        var assembly = Assembly.GetEntryAssembly();
        if (assembly == default)
        {
            return;
        }

        var types = assembly
            .DefinedTypes
            .Where(x => x.IsBasedOn(typeof(MelnorenHttpClient)) && x is { IsAbstract: false })
            .ToList();

        foreach (var type in types)
        {
            // ActivatorUtilities resolves constructor arguments from the container, so each client
            // type needs no explicit factory.
            services.AddTransient(type, provider => ActivatorUtilities.CreateInstance(provider, type));
        }
    }

    /// <summary>
    /// Header names are lower-cased and multiple values are joined with "|", so Accept values a and
    /// b become "a|b".
    /// </summary>
    internal static Dictionary<string, string> GetHeaders(params HttpHeaders[] headers) =>
        headers
            .SelectMany(x => x)
            .ToDictionary(x => x.Key.ToLower(), x => string.Join("|", x.Value.ToList()));

    internal static async Task<HttpTracingContent> GetTracingContentAsync(this HttpContent content)
    {
        // Case order matters: StringContent derives from ByteArrayContent, so its cases must
        // precede the binary case or text bodies would be logged as "<binary>".
        switch (content)
        {
            case null:
                return new HttpTracingContent();
            case HiddenStringContent:
                // Hidden content is logged as an empty JSON object rather than its text.
                return new HttpTracingContent { Content = JToken.FromObject(new object()) };
            case JsonStringContent json:
                return new HttpTracingContent { Content = JToken.Parse(json.GetJson()) };
            case StringContent { Headers: { ContentType.MediaType: { } mediaType } } text when mediaType.IsJsonContent():
                // JToken.Parse throws on a body labelled JSON that is not valid JSON.
                return new HttpTracingContent { Content = JToken.Parse(await text.ReadAsStringAsync()) };
            case StringContent text:
                return new HttpTracingContent { Content = await text.ReadAsStringAsync() };
            case FormUrlEncodedContent form:
                var body = await form.ReadAsStringAsync();
                var pairs = body.Split('&');
                var properties = new Dictionary<string, string>();
                foreach (var x in pairs)
                {
                    // Only the text before the second '=' is kept as the value, so "a=b=c" yields
                    // a = "b".
                    var pair = x.Split('=');
                    var key = HttpUtility.UrlDecode(pair.ElementAtOrDefault(0));
                    // A pair with no '=' gets an empty value; "a=1&a=2&b" yields a = "1|2" and b =
                    // "".
                    var value = HttpUtility.UrlDecode(pair.ElementAtOrDefault(1)) ?? string.Empty;
                    if (key != default)
                    {
                        properties[key] = properties.TryGetValue(key, out var earlier) ? $"{earlier}|{value}" : value;
                    }
                }

                return new HttpTracingContent { Content = properties };
            case ReadOnlyMemoryContent or StreamContent or ByteArrayContent:
                return new HttpTracingContent { Content = "<binary>" };
            case MultipartContent multipart:
                var parts = new List<HttpTracingContent>();
                foreach (var x in multipart)
                {
                    // Each part is converted recursively, keeping the parts in order.
                    parts.Add(await x.GetTracingContentAsync());
                }

                return new HttpTracingContent { Content = parts };
            // Any other HttpContent type is read only when its media type is JSON or text; with no
            // media type it falls through to "<binary>".
            case { Headers: { ContentType.MediaType: { } mediaType } } when mediaType.IsJsonContent():
                return new HttpTracingContent { Content = JToken.Parse(await content.ReadAsStringAsync()) };
            case { Headers: { ContentType.MediaType: { } mediaType } } when mediaType.IsTextContent():
                return new HttpTracingContent { Content = await content.ReadAsStringAsync() };
            default:
                return new HttpTracingContent { Content = "<binary>" };
        }
    }

    internal static Uri AppendUri(this string url, string path) =>
        new Uri($"{url?.TrimEnd('/')}/{path?.TrimStart('/')}".Trim('/', ' '));

    internal static Uri AppendUri(this Uri uri, string path) =>
        new Uri($"{uri?.ToString()?.TrimEnd('/')}/{path?.TrimStart('/')}".Trim('/', ' '));

    public static async Task LogHttp(this ILogger logger, HttpRequestMessage request, HttpResponseMessage response, long duration = default)
    {
        // StartNew with an async lambda returns a nested task, so Unwrap is needed for the await
        // to wait until the entry is written.
        await Task.Factory.StartNew(async () =>
        {
            try
            {
                var message = new Dictionary<string, object>
                {
                    {
                        "message", new
                        {
                            type = "http",
                            duration
                        }
                    },
                    { "content", await HttpTracingMessage.CreateAsync(request, response, duration) }
                };
                // Success statuses are logged as information and all others as warnings; any
                // exception, including one from a null response, is swallowed so logging never
                // fails the caller.
                if (response.IsSuccessStatusCode)
                {
                    logger.LogJsonInformation(new TracingComponent(message));
                }
                else
                {
                    logger.LogJsonWarning(new TracingComponent(message));
                }
            }
            catch
            {
                // ignored
            }
        }).Unwrap();
    }

    internal static string GetSpanExportable(this IHttpContextAccessor accessor) =>
        accessor.HttpContext?.Request == default
            ? string.Empty
            : accessor.HttpContext.Request.Headers["x-span-export"].FirstOrDefault() ?? "false";

    internal static string GetSpanCode(this IHttpContextAccessor accessor) =>
        accessor.HttpContext?.Request == default
            ? string.Empty
            : accessor.HttpContext.Request.Headers["x-b3-spanid"].FirstOrDefault() ?? accessor.GetCode();

    internal static string GetTraceCode(this IHttpContextAccessor accessor) =>
        accessor.HttpContext?.Request == default
            ? string.Empty
            : accessor.HttpContext.Request.Headers["x-b3-traceid"].FirstOrDefault() ?? accessor.GetCode();

    private static string GetCorrelation(this IHttpContextAccessor accessor) =>
        accessor.HttpContext?.TraceIdentifier ?? string.Empty;

    private static string GetCode(this IHttpContextAccessor accessor) =>
        accessor?.GetCorrelation().HashString().ToLower() ?? string.Empty;

    private static string HashString(this string text) =>
        string.Concat(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? ""))
            .Take(HEX_LENGTH)
            .Select(x => HEX_CHARS[x % HEX_CHARS.Length]));

    private static bool IsTextContent(this string value) =>
        new[] { "text/plain", "application/xml", "application/xhtml+xml", "text/csv" }.Contains(value);

    private static bool IsJsonContent(this string value) =>
        new[] { "text/json", "application/json", "application/json-patch+json", "application/*+json" }.Contains(value) || value.EndsWith("+json");
}
