using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace PrireRia.App;

/// <summary>The pupil's session with the SW API, from sign-in until sign-out.</summary>
public static class AuthManager
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public static string? SessionToken { get; private set; }
    public static string? Email { get; private set; }

    /// <summary>Signs in; a refused sign-in throws with the server's reason.</summary>
    public static async Task LoginAsync(string email, string password)
    {
        using var response = await Http.PostAsJsonAsync(AppConfig.AuthBaseUrl, new Dictionary<string, string?>
        {
            ["command"] = "user:login",
            ["email"] = email,
            ["password"] = password,
            ["key"] = AppConfig.SwApiKey,
        });
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        var root = doc.RootElement;
        if (!root.TryGetProperty(".status", out var status) || status.GetString() != "ok"
            || !root.TryGetProperty("session", out var session) || session.GetString() is not { Length: > 0 } token)
            throw new InvalidOperationException(root.TryGetProperty(".reason", out var r) ? r.GetString() : "sign-in failed");
        SessionToken = token;
        Email = email;
    }

    public static void Logout()
    {
        SessionToken = null;
        Email = null;
    }
}
