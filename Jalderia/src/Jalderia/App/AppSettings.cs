/*
 * Keeps the theme, audio and video device choices, codec and frame rate in static properties and
 * stores them as JSON in the user's local application data folder. Load fills in only the keys the
 * file contains, so anything missing keeps its default. Save writes all six properties back,
 * replacing the file. Both methods swallow every exception, so a missing or malformed file leaves
 * the defaults in place and a failed write passes silently.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Jalderia.App;

/// <summary>Lightweight local settings (device selection, theme), persisted as JSON.</summary>
public static class AppSettings
{
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jalderia");

    private static string FilePath => Path.Combine(Dir, "settings.json");

    private static bool _loaded;

    public static string Theme { get; set; } = "dark";
    public static string AudioInputId { get; set; } = "";
    public static string AudioOutputId { get; set; } = "";
    public static string VideoInputId { get; set; } = "";
    public static string VideoCodec { get; set; } = "vp8";
    public static int VideoFps { get; set; } = 30;

    public static void Load()
    {
        if (_loaded) return;
        // The flag is set before the read, so a failed load is not retried and a later Load never
        // overwrites values changed in memory.
        _loaded = true;
        try
        {
            if (!File.Exists(FilePath)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(FilePath));
            // GetString throws when a value is not a JSON string. The catch then ends the load, so
            // keys read after that one keep their defaults.
            if (doc.RootElement.TryGetProperty("theme", out var t) && t.GetString() is { Length: > 0 } theme)
            {
                Theme = theme;
            }
            if (doc.RootElement.TryGetProperty("audioInputId", out var ai)) AudioInputId = ai.GetString() ?? "";
            if (doc.RootElement.TryGetProperty("audioOutputId", out var ao)) AudioOutputId = ao.GetString() ?? "";
            if (doc.RootElement.TryGetProperty("videoInputId", out var v)) VideoInputId = v.GetString() ?? "";
            if (doc.RootElement.TryGetProperty("videoCodec", out var c)) VideoCodec = c.GetString() ?? "vp8";
            // Any number other than 60 becomes 30, so 24 gives 30. A non-integer value leaves the
            // current setting.
            if (doc.RootElement.TryGetProperty("videoFps", out var f) && f.TryGetInt32(out var fps)) VideoFps = fps == 60 ? 60 : 30;
        }
        catch { }
    }

    public static void Save()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            var json = JsonSerializer.Serialize(new
            {
                theme = Theme,
                audioInputId = AudioInputId,
                audioOutputId = AudioOutputId,
                videoInputId = VideoInputId,
                videoCodec = VideoCodec,
                videoFps = VideoFps,
            });
            File.WriteAllText(FilePath, json);
        }
        catch { }
    }
}
