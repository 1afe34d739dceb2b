using Melnoren.Apis.Https.Contents;
using Newtonsoft.Json;

namespace Melnoren.Apis.Https;

/// <summary>
/// Base of the typed clients of a remote service. Calls go through the named client "{name}-log"
/// configured from the "http:{name}" section, so each is logged with the B3 headers passed on.
/// </summary>
public abstract class MelnorenHttpClient
{
    private readonly HttpClient _client;
    private readonly string _path;

    protected MelnorenHttpClient(string name, IServiceProvider provider) : this(name, string.Empty, provider)
    {
    }

    /// <summary>
    /// The path is put before the path of every call, such as "api/categories".
    /// </summary>
    protected MelnorenHttpClient(string name, string path, IServiceProvider provider)
    {
        _client = provider.GetRequiredService<IHttpClientFactory>().CreateClient($"{name}-log");
        _path = path;
    }

    /// <summary>
    /// Posts and reads the answer as JSON. An answer that is not a success, such as the 404 of a
    /// missing record, or an empty body, gives the default of T.
    /// </summary>
    protected async Task<T?> PostJsonAsync<T>(string path, HttpContent? content, Dictionary<string, string>? headers = null, CancellationToken token = default)
    {
        using var response = await PostAsync(path, content, headers, token);
        if (!response.IsSuccessStatusCode) return default;

        var json = await response.Content.ReadAsStringAsync(token);
        return string.IsNullOrWhiteSpace(json) ? default : JsonConvert.DeserializeObject<T>(json);
    }

    protected async Task<HttpResponseMessage> PostAsync(string path, HttpContent? content, Dictionary<string, string>? headers = null, CancellationToken token = default)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, GetUri(path)) { Content = content };
        foreach (var (name, value) in headers ?? new())
        {
            request.Headers.TryAddWithoutValidation(name, value);
        }

        return await _client.SendAsync(request, token);
    }

    /// <summary>
    /// Serializes with the process-wide JSON settings, the same the remote controllers read.
    /// </summary>
    protected HttpContent GetJsonContent(object value)
    {
        return new JsonStringContent(JsonConvert.SerializeObject(value));
    }

    private Uri GetUri(string path)
    {
        return _client.BaseAddress is null
            ? new Uri(_path.TrimEnd('/') + path, UriKind.Relative)
            : _client.BaseAddress.AppendUri(_path.Trim('/') + path);
    }
}
