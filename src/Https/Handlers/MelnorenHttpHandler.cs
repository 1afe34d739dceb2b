using System.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Melnoren.Apis.Https.Handlers;

/// <summary>
/// Primary handler of the "-log" clients: it passes the current request's B3 trace headers on to
/// the remote service, times the call and writes it to the HTTP log.
/// </summary>
internal class MelnorenHttpHandler : HttpClientHandler
{
    private readonly IHttpContextAccessor _accessor;
    private readonly ILogger<MelnorenHttpHandler> _logger;

    public MelnorenHttpHandler(IHttpContextAccessor accessor, ILogger<MelnorenHttpHandler> logger)
    {
        _accessor = accessor;
        _logger = logger;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Outside a request there is nothing to pass on, and the codes come back empty.
        AddHeader(request, "x-b3-traceid", _accessor.GetTraceCode());
        AddHeader(request, "x-b3-spanid", _accessor.GetSpanCode());
        AddHeader(request, "x-span-export", _accessor.GetSpanExportable());

        var watch = Stopwatch.StartNew();
        var response = await base.SendAsync(request, cancellationToken);
        watch.Stop();

        // Buffered first, so the log and the caller can both read the body.
        await response.Content.LoadIntoBufferAsync(cancellationToken);
        await _logger.LogHttp(request, response, watch.ElapsedMilliseconds);

        return response;
    }

    private static void AddHeader(HttpRequestMessage request, string name, string value)
    {
        if (!string.IsNullOrEmpty(value) && !request.Headers.Contains(name))
        {
            request.Headers.TryAddWithoutValidation(name, value);
        }
    }
}
