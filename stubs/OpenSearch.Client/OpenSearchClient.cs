/*
 * Small replacement for the OpenSearch.Client package, used only so the project's code runs here.
 * It only knows the server address, optional basic credentials, and a ping (HEAD on the root URL).
 */
using System.Net.Http.Headers;
using System.Text;

namespace OpenSearch.Client;

public class ConnectionSettings
{
    public ConnectionSettings(Uri uri)
    {
        Uri = uri;
    }

    public Uri Uri { get; }
    public string? Username { get; private set; }
    public string? Password { get; private set; }

    public ConnectionSettings BasicAuthentication(string? username, string? password)
    {
        Username = username;
        Password = password;
        return this;
    }
}

public class ApiCallDetails
{
    public int? HttpStatusCode { get; init; }
}

public class PingResponse
{
    public ApiCallDetails ApiCall { get; init; } = new();
}

public interface IOpenSearchClient
{
    Task<PingResponse> PingAsync(CancellationToken cancellationToken = default);
}

public class OpenSearchClient : IOpenSearchClient
{
    private readonly ConnectionSettings _settings;
    private readonly HttpClient _http = new();

    public OpenSearchClient(ConnectionSettings settings)
    {
        _settings = settings;
    }

    public async Task<PingResponse> PingAsync(CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Head, _settings.Uri);
        if (!string.IsNullOrEmpty(_settings.Username))
        {
            var raw = Encoding.UTF8.GetBytes($"{_settings.Username}:{_settings.Password}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(raw));
        }

        try
        {
            using var response = await _http.SendAsync(request, cancellationToken);
            return new PingResponse { ApiCall = new ApiCallDetails { HttpStatusCode = (int)response.StatusCode } };
        }
        catch (HttpRequestException)
        {
            // No server reached: like the real client, the call has no status code.
            return new PingResponse();
        }
    }
}
