using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Jalderia.Core;

/// <summary>A call the server refused; Message is the server's own error text.</summary>
public sealed class ApiException(int statusCode, string message) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
}

/// <summary>
/// REST client of the chat server. AuthService points it at the signed-in server and hands it the
/// session's access token, which every request then carries as a bearer token.
/// </summary>
public sealed class ApiClient
{
    internal static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public string? BaseUrl { get; set; }
    public string? AccessToken { get; set; }

    public async Task<T> GetAsync<T>(string path, CancellationToken ct = default)
        => await ReadAsync<T>(await SendAsync(HttpMethod.Get, path, null, ct), ct);

    public async Task<byte[]> GetBytesAsync(string path, CancellationToken ct = default)
    {
        using var res = await SendAsync(HttpMethod.Get, path, null, ct);
        return await res.Content.ReadAsByteArrayAsync(ct);
    }

    public async Task PostAsync(string path, object? body, CancellationToken ct = default)
        => (await SendAsync(HttpMethod.Post, path, JsonBody(body), ct)).Dispose();

    public async Task<T> PostAsync<T>(string path, object? body, CancellationToken ct = default)
        => await ReadAsync<T>(await SendAsync(HttpMethod.Post, path, JsonBody(body), ct), ct);

    public async Task PutAsync(string path, object? body, CancellationToken ct = default)
        => (await SendAsync(HttpMethod.Put, path, JsonBody(body), ct)).Dispose();

    public async Task PatchAsync(string path, object? body, CancellationToken ct = default)
        => (await SendAsync(HttpMethod.Patch, path, JsonBody(body), ct)).Dispose();

    public async Task<T> PatchAsync<T>(string path, object? body, CancellationToken ct = default)
        => await ReadAsync<T>(await SendAsync(HttpMethod.Patch, path, JsonBody(body), ct), ct);

    public async Task DeleteAsync(string path, CancellationToken ct = default)
        => (await SendAsync(HttpMethod.Delete, path, null, ct)).Dispose();

    /// <summary>Multipart upload of one file under the form field the endpoint expects.</summary>
    public async Task<T> UploadAsync<T>(string path, Stream stream, string fileName, string contentType, string fieldName = "file", CancellationToken ct = default)
    {
        var file = new StreamContent(stream);
        file.Headers.ContentType = MediaTypeHeaderValue.Parse(string.IsNullOrEmpty(contentType) ? "application/octet-stream" : contentType);
        var form = new MultipartFormDataContent { { file, fieldName, fileName } };
        return await ReadAsync<T>(await SendAsync(HttpMethod.Post, path, form, ct), ct);
    }

    private static HttpContent? JsonBody(object? body) => body is null ? null : JsonContent.Create(body, body.GetType());

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent? content, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(BaseUrl)) throw new InvalidOperationException("Not signed in to a server");
        using var req = new HttpRequestMessage(method, BaseUrl.TrimEnd('/') + path) { Content = content };
        if (!string.IsNullOrEmpty(AccessToken)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        var res = await _http.SendAsync(req, ct);
        if (res.IsSuccessStatusCode) return res;
        using (res)
        {
            var text = await res.Content.ReadAsStringAsync(ct);
            throw new ApiException((int)res.StatusCode, ErrorText(text) ?? $"{(int)res.StatusCode} {res.ReasonPhrase}");
        }
    }

    /// <summary>The server answers a refusal with {"error": "..."}; anything else is shown as sent.</summary>
    private static string? ErrorText(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("error", out var e))
                return e.GetString();
        }
        catch (JsonException) { }
        return body;
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage res, CancellationToken ct)
    {
        using (res) return (await res.Content.ReadFromJsonAsync<T>(Json, ct))!;
    }
}
