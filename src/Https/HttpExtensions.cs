/*
 * Registers named HttpClients, health checks and client classes from the "http" configuration
 * section, and turns outgoing requests and responses into structured log entries. AddMelnorenHttps
 * reads each child section into HttpOptions and registers that map as a singleton. For each
 * configured entry it adds a plain client, a "-log" client that goes through MelnorenHttpHandler,
 * and a URL health check. GetTracingContentAsync turns message bodies into loggable values, and
 * LogHttp writes them through HttpTracingMessage at information or warning level. The
 * IHttpContextAccessor helpers read B3 trace headers from the current request, falling back to a
 * short code hashed from the request's TraceIdentifier.
 */
namespace Melnoren.Apis.Https;

#region

using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.CompilerServices;
using Melnoren.Apis.Https.Contents;
using Melnoren.Apis.Https.Handlers;
using Melnoren.Apis.Https.Models;
using Melnoren.Apis.Https.Options;
using Melnoren.Apis.Logs;
using Melnoren.Apis.Logs.Models;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Newtonsoft.Json.Linq;

#endregion

internal static class HttpExtensions
{
    public static void AddMelnorenHttps(
        this IServiceCollection services,
        WebHostBuilderContext context)
    {
        var http = context.Configuration
            .GetSection("http");

        // With no "http" section the method returns before anything is registered: no "default"
        // client, no options map, no handler and no scanned client classes.
        if (!http.Exists())
        {
            return;
        }

        // Each child section's key becomes a client name, so a section "http:orders" yields
        // clients "orders" and "orders-log" and a health check "ms-orders".
        var maps = http
            .GetChildren()
            .ToDictionary(section => section.Key, section => new HttpOptions(section))
            .ConfigureDefault(services);

        // Registered even when it holds unconfigured entries, so consumers can resolve the whole
        // Dictionary<string, HttpOptions>.
        services.AddSingleton(maps);

        services.AddTransient<MelnorenHttpHandler>();

        foreach (var (name, options) in maps)
        {
            // Entries whose IsConfigured is false stay in the map but get no client and no health
            // check.
            if (options.IsConfigured)
            {
                services.AddHttpClient(name, client =>
                    {
                        client.BaseAddress = new Uri(options.Url);
                    });

                // The "-log" client uses MelnorenHttpHandler as its primary handler, while the
                // plain client uses the default handler.
                services.AddHttpClient($"{name}-log", client =>
                    {
                        client.BaseAddress = new Uri(options.Url);
                    })
                    .ConfigurePrimaryHttpMessageHandler<MelnorenHttpHandler>();

                services
                    .AddHealthChecks()
                    .AddUrlGroup(
                        AppendUri(
                            options.Url,
                            options.Health),
                        $"ms-{name}");
            }
        }

        services.AddMelnorenHttpClients();
    }

    /// <summary>
    /// Adds the "default" logging client whatever the map holds and returns the map unchanged so it
    /// can sit in the construction chain.
    /// </summary>
    private static Dictionary<string, HttpOptions> ConfigureDefault(
        this Dictionary<string, HttpOptions> maps,
        IServiceCollection services)
    {
        services.AddHttpClient("default")
            .ConfigurePrimaryHttpMessageHandler<MelnorenHttpHandler>();

        return maps;
    }

    /// <summary>
    /// Scans only the entry assembly; when GetEntryAssembly returns null no client classes are
    /// registered.
    /// </summary>
    private static void AddMelnorenHttpClients(this IServiceCollection services)
    {
        var assembly = Assembly.GetEntryAssembly();
        if (assembly != null)
        {
            // Each concrete type that passes IsBasedOn for MelnorenHttpClient is registered
            // transient under its own type, and ActivatorUtilities fills its constructor from the
            // container.
            assembly.DefinedTypes
                .Where(x => x.IsBasedOn(typeof(MelnorenHttpClient)) && !x.IsAbstract)
                .ToList()
                .ForEach(def => services.AddTransient(def, provider =>
                    ActivatorUtilities.CreateInstance(provider, def)));
        }
    }

    /// <summary>
    /// Flattens any number of header collections into one map keyed by lower-cased name, joining
    /// multiple values with "|". A name found twice across the collections makes ToDictionary
    /// throw.
    /// </summary>
    internal static Dictionary<string, string> GetHeaders(
        params HttpHeaders[] headers)
    {
        return headers
            .SelectMany(x => x)
            .ToDictionary(x => x.Key.ToLower(), x =>
                string.Join("|", x.Value.ToList()));
    }

    /// <summary>
    /// Turns a body into what the trace stores: parsed JSON, plain text, a form map, a list for
    /// multipart parts, or "&lt;binary&gt;". A null body gives an empty HttpTracingContent, and
    /// hidden content becomes an empty JSON object.
    /// </summary>
    internal static async Task<HttpTracingContent> GetTracingContentAsync(
        this HttpContent content)
    {
        // The first matching case wins. StringContent and FormUrlEncodedContent derive from
        // ByteArrayContent, so their cases must stay above the ByteArrayContent case or they would
        // be logged as "<binary>".
        switch (content)
        {
            case null:
                return new HttpTracingContent();
            case HiddenStringContent:
                return new HttpTracingContent
                {
                    Content = JToken.FromObject(new {})
                };
            case JsonStringContent { } jsonContent:
                return new HttpTracingContent
                {
                    Content = JToken.Parse(jsonContent.GetJson())
                };
            // StringContent is parsed as JSON only when its media type passes IsJsonContent.
            // Otherwise the next case keeps the raw text.
            case StringContent { } stringContent when
                stringContent.Headers.ContentType?.MediaType.IsJsonContent() ?? false:
                return new HttpTracingContent
                {
                    Content = JToken.Parse(await stringContent.ReadAsStringAsync())
                };
            case StringContent { } stringContent:
                return new HttpTracingContent
                {
                    Content = await stringContent.ReadAsStringAsync()
                };
            case FormUrlEncodedContent { } formContent:
            {
                var values = (await formContent.ReadAsStringAsync()).Split('&');
                var properties = new Dictionary<string, string>();

                foreach (var value in values)
                {
                    var pair = value.Split('=');
                    var name = System.Web.HttpUtility.UrlDecode(pair.ElementAtOrDefault(0));
                    // A field without "=" has no second element, so its value becomes empty:
                    // "a&b=2" gives a="" and b="2".
                    var item = System.Web.HttpUtility.UrlDecode(pair.ElementAtOrDefault(1)) ?? string.Empty;

                    if (name != null)
                    {
                        // A repeated field name joins its values with "|", e.g. a=1&a=2 gives "1|2".
                        properties[name] = properties.TryGetValue(name, out var earlier) ? $"{earlier}|{item}" : item;
                    }
                }

                return new HttpTracingContent
                {
                    Content = properties
                };
            }
            case ReadOnlyMemoryContent:
                return new HttpTracingContent
                {
                    Content = "<binary>"
                };
            case StreamContent:
                return new HttpTracingContent
                {
                    Content = "<binary>"
                };
            case ByteArrayContent:
                return new HttpTracingContent
                {
                    Content = "<binary>"
                };
            // Each part is converted by a recursive call, so nested multipart bodies give nested
            // lists.
            case MultipartContent { } multipartContent:
            {
                var items = new List<HttpTracingContent>();

                foreach (var item in multipartContent)
                {
                    items.Add(await item.GetTracingContentAsync());
                }

                return new HttpTracingContent
                {
                    Content = items
                };
            }
            // Other content types are classed only by their Content-Type header. Without a JSON or
            // text media type the body is not read.
            default:
            {
                if (content.Headers.ContentType?.MediaType.IsJsonContent() ?? false)
                {
                    return new HttpTracingContent
                    {
                        Content = JToken.Parse(await content.ReadAsStringAsync())
                    };
                }

                if (content.Headers.ContentType?.MediaType.IsTextContent() ?? false)
                {
                    return new HttpTracingContent
                    {
                        Content = await content.ReadAsStringAsync()
                    };
                }

                return new HttpTracingContent
                {
                    Content = "<binary>"
                };
            }
        }
    }

    internal static Uri AppendUri(
        this string url,
        string path)
    {
        return new Uri(
            (url?.TrimEnd('/') + "/" + path?.TrimStart('/'))
            .Trim('/', ' ')
        );
    }

    /// <summary>
    /// Same joining as the string overload, but starts from the Uri's ToString form.
    /// </summary>
    internal static Uri AppendUri(
        this Uri uri,
        string path)
    {
        return new Uri(
            (uri?.ToString().TrimEnd('/') + "/" + path?.TrimStart('/'))
            .Trim('/', ' ')
        );
    }

    public static async Task LogHttp(
        this ILogger logger,
        HttpRequestMessage request,
        HttpResponseMessage response,
        long duration = 0)
    {
        // StartNew with an async lambda yields a task of a task; Unwrap makes the await last until
        // the log entry is written.
        await Task.Factory.StartNew(async () =>
        {
            // Any failure while building or writing the entry, including body parsing, is
            // swallowed, so logging never fails the HTTP call.
            try
            {
                var message = new Dictionary<string, object>
                {
                    {
                        "message", new
                        {
                            type = "http",
                            duration,
                        }
                    },
                    {
                        "content", await HttpTracingMessage.CreateAsync(
                            request,
                            response,
                            duration)
                    }
                };

                // Non-success status codes, such as 404 or 500, are logged as warnings and the
                // rest as information.
                if (response.IsSuccessStatusCode)
                {
                    logger.LogJsonInformation(
                        new TracingComponent(
                            message));
                }
                else
                {
                    logger.LogJsonWarning(
                        new TracingComponent(
                            message));
                }
            }
            catch
            {
                /* ignored */
            }
        }).Unwrap();
    }
    
    /// <summary>
    /// Returns empty when there is no current request, and "false" when the request lacks the
    /// header.
    /// </summary>
    internal static string GetSpanExportable(
        this IHttpContextAccessor accessor)
    {
        if (accessor.HttpContext?.Request == null)
        {
            return string.Empty;
        }

        // Header names are matched whatever their casing.
        var header = accessor.HttpContext.Request.Headers["x-span-export"];
        return header.FirstOrDefault() ?? "false";
    }

    internal static string GetSpanCode(
        this IHttpContextAccessor accessor)
    {
        if (accessor.HttpContext?.Request == null)
        {
            return string.Empty;
        }

        var header = accessor.HttpContext.Request.Headers["x-b3-spanid"];
        // Without an x-b3-spanid header the span code falls back to the hash of TraceIdentifier.
        // GetTraceCode does the same, so both codes are equal for that request.
        return header.FirstOrDefault() ?? GetCode(accessor);
    }
    
    internal static string GetTraceCode(
        this IHttpContextAccessor accessor)
    {
        if (accessor.HttpContext?.Request == null)
        {
            return string.Empty;
        }

        var header = accessor.HttpContext.Request.Headers["x-b3-traceid"];
        return header.FirstOrDefault() ?? GetCode(accessor);
    }

    /// <summary>
    /// Empty when there is no HttpContext, which still hashes to a fixed code in GetCode.
    /// </summary>
    private static string GetCorrelation(
        this IHttpContextAccessor accessor)
    {
        return accessor.HttpContext?.TraceIdentifier ?? string.Empty;
    }
    
    private static string GetCode(
        this IHttpContextAccessor accessor)
    {
        if (accessor == null)
        {
            return string.Empty;
        }

        return HashString(
                accessor.GetCorrelation() ?? "")
            .ToLower();
    }

    /// <summary>
    /// Takes the first HEX_LENGTH bytes of the SHA-256 digest and maps each byte to one character
    /// by byte % 16. For example, byte 171 gives 11, which is 'b', so the result is 16 lower-case
    /// hex characters.
    /// </summary>
    private static string HashString(
        string text)
    {
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text));
        byte[] bytes = hash.Take(HEX_LENGTH).ToArray();

        return string.Concat(bytes.Select(x => HEX_CHARS[x % HEX_CHARS.Length]));
    }

    /// <summary>
    /// Exact, case-sensitive match on the media type, so "text/html" counts as neither text nor
    /// JSON and falls to "&lt;binary&gt;".
    /// </summary>
    private static bool IsTextContent(
        this string value)
    {
        return new[]
        {
            "text/plain",
            "application/xml",
            "application/xhtml+xml",
            "text/csv"
        }.Contains(value);
    }

    /// <summary>
    /// Besides the listed types, any structured "+json" suffix counts, e.g.
    /// "application/vnd.api+json".
    /// </summary>
    private static bool IsJsonContent(
        this string value)
    {
        return new[]
        {
            "text/json",
            "application/json",
            "application/json-patch+json",
            "application/*+json"
        }.Contains(value) || value.EndsWith("+json");
    }
    
    /// <summary>
    /// HEX_LENGTH sets both how many digest bytes are used and the length of the resulting code.
    /// </summary>
    private const string HEX_CHARS = "0123456789abcdef";
    private const int HEX_LENGTH = 16;
}
