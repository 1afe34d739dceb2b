namespace Melnoren.Apis.Https.Models;

/// <summary>
/// One outgoing call as the HTTP log shows it: the request and the response with their headers
/// and bodies.
/// </summary>
public class HttpTracingMessage
{
    public string Method { get; set; } = string.Empty;
    public string Uri { get; set; } = string.Empty;
    public int Status { get; set; }
    public long Duration { get; set; }
    public Dictionary<string, string> RequestHeaders { get; set; } = new();
    public HttpTracingContent Request { get; set; } = new();
    public Dictionary<string, string> ResponseHeaders { get; set; } = new();
    public HttpTracingContent Response { get; set; } = new();

    public static async Task<HttpTracingMessage> CreateAsync(HttpRequestMessage request, HttpResponseMessage response, long duration)
    {
        return new HttpTracingMessage
        {
            Method = request.Method.Method,
            Uri = request.RequestUri?.ToString() ?? string.Empty,
            Status = (int)response.StatusCode,
            Duration = duration,
            // Content headers sit apart from the message headers, so both are joined here.
            RequestHeaders = request.Content is null ? HttpExtensions.GetHeaders(request.Headers) : HttpExtensions.GetHeaders(request.Headers, request.Content.Headers),
            Request = await request.Content.GetTracingContentAsync(),
            ResponseHeaders = HttpExtensions.GetHeaders(response.Headers, response.Content.Headers),
            Response = await response.Content.GetTracingContentAsync()
        };
    }
}
