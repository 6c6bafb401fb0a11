using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PrireRia.App;

/// <summary>
/// The pupil's email and password, kept by sign-in for the next start and for the plugin and git
/// calls that need them; encrypted for the Windows user (DPAPI) in the config directory.
/// </summary>
public static class CredentialStore
{
    private static string FilePath => Path.Combine(AppConfig.ConfigDir, "credentials.bin");

    public static (string User, string Password)? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var json = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser);
            var pair = JsonSerializer.Deserialize<string[]>(json);
            return pair is [var user, var password] ? (user, password) : null;
        }
        catch (Exception) { return null; }
    }

    public static void Save(string user, string password)
    {
        Directory.CreateDirectory(AppConfig.ConfigDir);
        var json = JsonSerializer.SerializeToUtf8Bytes(new[] { user, password });
        File.WriteAllBytes(FilePath, ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser));
    }

    public static void Clear()
    {
        try { File.Delete(FilePath); } catch (Exception) { }
    }
}
