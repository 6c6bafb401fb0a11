using System.IO;
using System.Text.Json;

namespace PrireRia.App;

/// <summary>
/// URLs, keys and folders, read once from prireria.settings.json beside the program. A missing
/// file or key takes the default below.
/// </summary>
public static class AppConfig
{
    private static readonly JsonElement Settings = Load(Path.Combine(AppContext.BaseDirectory, "prireria.settings.json"));

    public static string ConfigDir { get; } = Str("config_dir",
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrireRia"));
    public static string LogDir { get; } = Str("log_dir", Path.Combine(ConfigDir, "logs"));
    public static string CodeDir { get; } = Str("code_dir",
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PrireRiaCode"));

    /// <summary>Content server: static files, plugin and zone commands. Always ends in "/".</summary>
    public static string ContentBaseUrl { get; } = Str("content_base_url", "https://content.example/").TrimEnd('/') + "/";
    /// <summary>SW API: sign-in, groups, chat files and call records.</summary>
    public static string AuthBaseUrl { get; } = Str("auth_base_url", "https://sw-api.example/api");
    public static string SwApiKey { get; } = Str("sw_api_key", "YOUR_SW_API_KEY");
    /// <summary>GameRewards gateway.</summary>
    public static string CamerlengoUrl { get; } = Str("camerlengo_url", "https://rewards-gateway.example/");
    /// <summary>SelvaTo token service.</summary>
    public static string TokenServiceUrl { get; } = Str("token_service_url", "https://voice-tokens.example");
    public static bool TestShutterMode { get; } = Has("test_shutter_mode", out var t) && t.ValueKind == JsonValueKind.True;

    /// <summary>The build's 12-digit stamp, from the version.txt that each update ships beside the program.</summary>
    public static string Version { get; } = ReadVersion();

    public static string StopMarkerFile => Path.Combine(ConfigDir, "stop.marker");
    public static string InstanceLockFile => Path.Combine(ConfigDir, "instance.lock");

    /// <summary>The student's code repos: clone URL and folder name.</summary>
    public static IReadOnlyList<(string url, string name)> GitLabRepos { get; } =
        Has("gitlab_repos", out var repos) && repos.ValueKind == JsonValueKind.Array
            ? repos.EnumerateArray().Select(r => (r.GetProperty("url").GetString()!, r.GetProperty("name").GetString()!)).ToList()
            : new List<(string, string)>();

    private static JsonElement Load(string path)
    {
        try { return File.Exists(path) ? JsonDocument.Parse(File.ReadAllText(path)).RootElement.Clone() : default; }
        catch (JsonException) { return default; }
    }

    private static bool Has(string key, out JsonElement value)
    {
        value = default;
        return Settings.ValueKind == JsonValueKind.Object && Settings.TryGetProperty(key, out value);
    }

    private static string Str(string key, string fallback) =>
        Has(key, out var v) && v.ValueKind == JsonValueKind.String && v.GetString() is { Length: > 0 } s ? s : fallback;

    private static string ReadVersion()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "version.txt");
        return File.Exists(path) ? File.ReadAllText(path).Trim() : "";
    }
}
