using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jalderia.Core;

/// <summary>The signed-in account: kept across starts by SessionStore.</summary>
public sealed class Session
{
    [JsonPropertyName("server_url")] public string ServerUrl { get; set; } = "";
    [JsonPropertyName("access_token")] public string AccessToken { get; set; } = "";
    [JsonPropertyName("user_id")] public string UserId { get; set; } = "";
    [JsonPropertyName("username")] public string Username { get; set; } = "";
    [JsonPropertyName("display_name")] public string? DisplayName { get; set; }
    [JsonPropertyName("avatar_url")] public string? AvatarUrl { get; set; }
    /// <summary>The status the user picked (online, away, busy, hidden); null until one is picked.</summary>
    [JsonPropertyName("manual_status")] public string? ManualStatus { get; set; }
}

/// <summary>Keeps the session in a JSON file in the user's local app data.</summary>
public sealed class SessionStore(string? path = null)
{
    private readonly string _path = path ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jalderia", "session.json");

    public Session? Load()
    {
        try { return File.Exists(_path) ? JsonSerializer.Deserialize<Session>(File.ReadAllText(_path)) : null; }
        catch (JsonException) { return null; }
    }

    public void Save(Session session)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(session));
    }

    public void Clear()
    {
        if (File.Exists(_path)) File.Delete(_path);
    }
}
