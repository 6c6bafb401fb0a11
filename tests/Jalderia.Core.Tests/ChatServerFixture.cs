using Jalderia.Core;
using JalderiaServer;
using Microsoft.AspNetCore.Builder;

namespace Jalderia.Core.Tests;

/// <summary>The chat-server stand-in on a free loopback port, and signed-in clients of it.</summary>
public sealed class ChatServerFixture : IAsyncDisposable
{
    public ChatStore Store { get; } = new();
    public string Url { get; private set; } = "http://127.0.0.1:0";
    private WebApplication? _app;

    public static async Task<ChatServerFixture> StartAsync()
    {
        var f = new ChatServerFixture();
        await f.RestartAsync();
        return f;
    }

    /// <summary>Stops the server if running and starts it again on the same port with the same data.</summary>
    public async Task RestartAsync()
    {
        await StopAsync();
        _app = ChatServer.Create(new[] { "--urls", Url }, Store);
        await _app.StartAsync();
        Url = _app.Urls.First();
    }

    public async Task StopAsync()
    {
        if (_app is null) return;
        await _app.StopAsync();
        await _app.DisposeAsync();
        _app = null;
    }

    /// <summary>Registers and signs in a user through AuthService, as the app's sign-up does.</summary>
    public async Task<(ApiClient Api, AuthService Auth, string StorePath)> SignUpAsync(string name)
    {
        var path = Path.Combine(Path.GetTempPath(), $"jalderia-{Guid.NewGuid():N}.json");
        var api = new ApiClient();
        var auth = new AuthService(api, new SessionStore(path));
        await auth.RegisterAsync(Url, name, $"{name}@example.test", "secret-" + name);
        await auth.LoginAsync(Url, $"{name}@example.test", "secret-" + name);
        return (api, auth, path);
    }

    public async ValueTask DisposeAsync() => await StopAsync();
}
