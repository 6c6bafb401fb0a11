using System.Text.Json.Serialization;

namespace Jalderia.Core;

/// <summary>Sign-in, sign-up and the profile of the signed-in user.</summary>
public sealed class AuthService(ApiClient api, SessionStore store)
{
    public Session? Session { get; private set; }
    public bool IsAuthenticated => Session is not null;

    /// <summary>Takes up the stored session. A token the server refuses ends it; an unreachable
    /// server keeps it, so the realtime client can come back once the server does.</summary>
    public async Task<bool> RestoreAsync()
    {
        var saved = store.Load();
        if (saved is null || string.IsNullOrEmpty(saved.AccessToken)) return false;
        Use(saved);
        try { await RefreshProfileAsync(); }
        catch (ApiException e) when (e.StatusCode == 401) { End(); return false; }
        catch (HttpRequestException) { }
        return true;
    }

    public async Task LoginAsync(string serverUrl, string email, string password)
    {
        api.BaseUrl = NormalizeUrl(serverUrl);
        api.AccessToken = null;
        var res = await api.PostAsync<LoginResponse>("/api/v1/auth/login", new { email, password });
        var session = new Session { ServerUrl = api.BaseUrl, AccessToken = res.AccessToken };
        Apply(session, res.User);
        Use(session);
        store.Save(session);
    }

    public async Task RegisterAsync(string serverUrl, string username, string email, string password)
    {
        api.BaseUrl = NormalizeUrl(serverUrl);
        await api.PostAsync("/api/v1/auth/register", new { username, email, password });
    }

    public async Task LogoutAsync()
    {
        // The server is asked to revoke the token; signing out locally does not depend on it.
        try { if (Session is not null) await api.PostAsync("/api/v1/auth/logout", null); }
        catch (Exception) { }
        End();
    }

    public async Task RefreshProfileAsync()
    {
        var me = await api.GetAsync<User>("/api/v1/users/me");
        if (Session is null) return;
        Apply(Session, me);
        store.Save(Session);
    }

    public async Task SetStatusAsync(string status)
    {
        await api.PutAsync("/api/v1/users/me/status", new { status });
        if (Session is null) return;
        Session.ManualStatus = status;
        store.Save(Session);
    }

    private void Use(Session session)
    {
        Session = session;
        api.BaseUrl = session.ServerUrl;
        api.AccessToken = session.AccessToken;
    }

    private void End()
    {
        Session = null;
        api.AccessToken = null;
        store.Clear();
    }

    private static void Apply(Session session, User user)
    {
        session.UserId = user.Id;
        session.Username = user.Username;
        session.DisplayName = user.DisplayName;
        session.AvatarUrl = user.AvatarUrl;
    }

    private static string NormalizeUrl(string url) => url.Trim().TrimEnd('/');

    private sealed class LoginResponse
    {
        [JsonPropertyName("access_token")] public string AccessToken { get; set; } = "";
        [JsonPropertyName("user")] public User User { get; set; } = new();
    }
}
