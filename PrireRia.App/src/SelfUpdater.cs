using System.IO;
using System.Net.Http;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.IO.Compression;

namespace PrireRia.App;

/// <summary>
/// Checks the content server every 30 s for an update.
///
/// Applying an update:
///
///   1. Download + verify the new build, extract it into a staging directory
///      and write the stop marker.
///   2. Write a PowerShell script that backs up the current .exe, copies the
///      staged files over the install directory, cleans up and restarts
///      PrireRia.
///   3. Launch the script hidden and exit.
/// </summary>
public sealed class SelfUpdater
{
    /// <summary>
    /// Both URLs are built once from ContentBaseUrl. The checksum is fetched on every tick, but the
    /// zip only when that checksum differs from the recorded one.
    /// </summary>
    private static readonly string ShaUrl = $"{AppConfig.ContentBaseUrl}PrireRia/prireria.sha256";
    private static readonly string ZipUrl = $"{AppConfig.ContentBaseUrl}PrireRia/prireria.zip";
    private static readonly DailyLog Log = DailyLog.ForFile(Path.Combine(AppConfig.LogDir, "selfupdate.log"), 7);

    // Short-lived HTTP requests only — checksums and the zip. Never a
    // streaming/long response, so a sane timeout is fine.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };
    private readonly TrayIconManager _tray;
    private System.Threading.Timer? _timer;
    private int _checking; // 1 while a Check runs

    public SelfUpdater(TrayIconManager tray) { _tray = tray; }

    public void Start()
    {
        // Disposing any existing timer first means calling Start again never leaves two timers
        // polling.
        Stop();
        // A tick that finds the previous Check still running is skipped, so two never share the
        // zip, the staging directory or the state file.
        _timer = new System.Threading.Timer(_ =>
        {
            if (Interlocked.Exchange(ref _checking, 1) != 0) return;
            try { Check(); } finally { Volatile.Write(ref _checking, 0); }
        }, null, TimeSpan.Zero, TimeSpan.FromSeconds(30));
    }

    public void Stop() { _timer?.Dispose(); _timer = null; }

    // ---------------------------------------------------------------------
    // Post-update cleanup (called from App.OnStartup).
    //
    // Removes leftover artifacts of a previous update (zip, script, staging
    // directory and backup) from the exe dir.
    // ---------------------------------------------------------------------
    public static void CleanupAfterUpdate()
    {
        // ExePath may return null, in which case nothing is cleaned up.
        string? exeDir = Path.GetDirectoryName(Autostart.ExePath());
        if (exeDir is null) return;

        TryDelete(Path.Combine(exeDir, "prireria-update.zip"));
        TryDelete(Path.Combine(exeDir, "prireria-update.ps1"));
        string staging = Path.Combine(exeDir, "prireria-staging");
        // Each delete stands alone and swallows its own error, so one locked item doesn't stop the
        // rest or block startup.
        try { if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true); } catch { }
        // The update script leaves a backup of the previous .exe in the
        // install dir.
        string legacyBackup = Path.Combine(exeDir, "prireria.bak");
        // This is a directory, not a file, because the update script creates prireria.bak as a
        // folder that holds the old .exe.
        try { if (Directory.Exists(legacyBackup)) Directory.Delete(legacyBackup, recursive: true); } catch { }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { }
    }

    // ---------------------------------------------------------------------

    private void Check()
    {
        try
        {
            string? currentExe = Autostart.ExePath();
            if (currentExe is null) return;

            string exeDir = Path.GetDirectoryName(currentExe)!;

            Log.Log("SelfUpdater", "Checking for update...");

            // The remote value is trimmed and lowercased to match Sha256's lowercase hex. A
            // SHA-256 hex digest is 64 characters, so an empty or non-checksum body is rejected
            // before any download.
            string newSha = HttpGetAsync(ShaUrl).GetAwaiter().GetResult().Trim().ToLowerInvariant();
            if (newSha.Length != 64)
            {
                Log.Log("SelfUpdater", $"Invalid remote checksum: \"{newSha}\" — skipping");
                return;
            }

            // Track the last-applied sha in a separate state file rather than
            // hashing the running .exe.
            string stateFile = Path.Combine(AppConfig.ConfigDir, "update-state.sha256");
            string? localSha = File.Exists(stateFile)
                ? File.ReadAllText(stateFile).Trim()
                : null;

            // A missing state file gives null, which always counts as an update. localSha is only
            // trimmed, and the value this class writes is already lowercase.
            if (newSha == localSha)
            {
                Log.Log("SelfUpdater", $"Up to date ({newSha[..8]}...)");
                return;
            }

            Log.Log("SelfUpdater", $"Update available (remote={newSha[..8]}...) — downloading...");
            _tray.ShowNotification("Downloading PrireRia update…");

            string zipTmp = Path.Combine(exeDir, "prireria-update.zip");
            DownloadAsync(ZipUrl, zipTmp).GetAwaiter().GetResult();

            // Integer division truncates, so a 1,500-byte zip logs as 1 KB.
            long sizeKb = new FileInfo(zipTmp).Length / 1024;
            Log.Log("SelfUpdater", $"Download complete ({sizeKb} KB)");

            // The zip is compared against the checksum fetched at the start of this tick, not a
            // re-fetched one.
            string actualSha = Sha256(zipTmp);
            if (actualSha != newSha)
            {
                TryDelete(zipTmp);
                Log.Log("SelfUpdater", "Checksum mismatch — aborting update");
                return;
            }

            string stagingDir = Path.Combine(exeDir, "prireria-staging");
            // Any older staging directory is removed first, because ExtractToDirectory throws if a
            // file it would write already exists.
            if (Directory.Exists(stagingDir)) Directory.Delete(stagingDir, recursive: true);
            ZipFile.ExtractToDirectory(zipTmp, stagingDir);

            // Defensive downgrade guard — an older binary on the server
            // must not replace a newer install. If either side can't be
            // parsed we can't compare safely, so we fall back to applying
            // and log that the check was skipped.
            string? stagedVersion = ReadStagedVersion(stagingDir);
            // A missing version.txt becomes "", which parses to null and therefore lets the update
            // through.
            if (!ShouldApplyByVersion(AppConfig.Version, stagedVersion ?? ""))
            {
                TryDelete(zipTmp);
                Directory.Delete(stagingDir, recursive: true);
                // Record the SHA so we don't hit the same zip every 30 s.
                File.WriteAllText(stateFile, newSha);
                return;
            }

            Log.Log("SelfUpdater", $"Applying update: {AppConfig.Version} -> {stagedVersion}");
            _tray.ShowNotification("Update ready — restarting PrireRia…");

            // Give the WebView2 chromium a moment to flush cookies, the toast to
            // render, and the user to register what's happening.
            Thread.Sleep(1500);

            // The marker and the state file must both be written before the hand-off. If either
            // write throws, the catch logs it and no script is launched.
            Directory.CreateDirectory(AppConfig.ConfigDir);
            File.WriteAllText(AppConfig.StopMarkerFile, "update");

            // Persist the SHA of the staged archive as the new baseline.
            File.WriteAllText(stateFile, newSha);

            // Hand off to the PowerShell script that swaps in the staged files
            // and restarts the app, then exit.
            LaunchUpdaterAndExit(exeDir, currentExe, stagingDir, zipTmp);
        }
        catch (Exception ex)
        {
            // Any failure (network, I/O, extraction) ends only this tick. The next tick starts
            // again from the checksum fetch.
            Log.Log("SelfUpdater", $"Update check failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Reads the "version.txt" entry from the extracted staging directory.
    /// Returns null if the file is missing.
    /// </summary>
    private static string? ReadStagedVersion(string stagingDir)
    {
        string path = Path.Combine(stagingDir, "version.txt");
        return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
    }

    /// <summary>
    /// The script runs after this process exits, and the 2 s sleep gives the .exe time to be
    /// released before robocopy overwrites it. /E copies subdirectories, including empty ones. /IS
    /// and /IT also copy files that look identical, so every staged file is rewritten. The backup
    /// holds only the .exe.
    /// </summary>
    private static void LaunchUpdaterAndExit(string exeDir, string currentExe, string stagingDir, string zipTmp)
    {
        string backupDir  = Path.Combine(exeDir, "prireria.bak");
        string ps1Path    = Path.Combine(exeDir, "prireria-update.ps1");

        // All path values are single-quoted in PowerShell; escape embedded single
        // quotes by doubling them to prevent quote-breaking with special characters.
        string ps1 = $$"""
            Start-Sleep -Seconds 2
            $backup = '{{PsQuote(backupDir)}}'
            if (Test-Path $backup) { Remove-Item -Recurse -Force $backup }
            New-Item -ItemType Directory -Path $backup | Out-Null
            Copy-Item -Path '{{PsQuote(currentExe)}}' -Destination $backup -Force
            robocopy '{{PsQuote(stagingDir)}}' '{{PsQuote(exeDir)}}' /E /IS /IT | Out-Null
            Remove-Item -Recurse -Force '{{PsQuote(stagingDir)}}' -ErrorAction SilentlyContinue
            Remove-Item -Force '{{PsQuote(zipTmp)}}' -ErrorAction SilentlyContinue
            Start-Process -FilePath '{{PsQuote(currentExe)}}'

            """.ReplaceLineEndings("\r\n");
        File.WriteAllText(ps1Path, ps1);

        // The script path is double-quoted so that spaces in exeDir survive argument parsing.
        // CreateNoWindow, together with the hidden window style, keeps a console from appearing.
        Process.Start(new ProcessStartInfo("powershell.exe",
            $"-WindowStyle Hidden -ExecutionPolicy Bypass -File \"{ps1Path}\"")
        { UseShellExecute = false, CreateNoWindow = true });

        // ProcessExit handlers still run under Environment.Exit, so SingleInstance.Release frees
        // the instance lock before the script restarts the .exe.
        Environment.Exit(0);
    }

    /// <summary>
    /// PowerShell single-quoted strings allow no escapes except a doubled quote, so O'Neil becomes
    /// 'O''Neil'.
    /// </summary>
    private static string PsQuote(string s) => s.Replace("'", "''");

    private static async Task<string> HttpGetAsync(string url)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.UserAgent.Add(new ProductInfoHeaderValue("PrireRia", "1"));
        req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };  // bypass some CDN caching
        using var resp = await Http.SendAsync(req);
        // The body is returned whatever the status code is. The caller's 64-character check is
        // what rejects content that isn't a checksum.
        return await resp.Content.ReadAsStringAsync();
    }

    private static async Task DownloadAsync(string url, string dest)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.UserAgent.Add(new ProductInfoHeaderValue("PrireRia", "1"));
        using var resp = await Http.SendAsync(req);
        await using var fs = new FileStream(dest, FileMode.Create, FileAccess.Write);
        await resp.Content.CopyToAsync(fs);
    }

    private static string Sha256(string path)
    {
        using var fs = File.OpenRead(path);
        // ToHexString produces uppercase, so the result is lowercased to match the normalised
        // remote checksum.
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    /// <summary>
    /// Refuses the swap when the staged version stamp is older than or equal
    /// to the running one — guards against a stale/rebuilt binary being pulled
    /// in as a replacement for a build that's already installed.
    ///
    /// If either side can't be parsed we allow the swap — failing to block is
    /// safer than freezing the updater on a malformed version line — and log
    /// it so the gap is visible in the logs.
    /// </summary>
    private static bool ShouldApplyByVersion(string localVersion, string remoteVersion)
    {
        long? localStamp  = ParseVersionStamp(localVersion);
        long? remoteStamp = ParseVersionStamp(remoteVersion);

        if (localStamp is null || remoteStamp is null)
        {
            Log.Log("SelfUpdater", $"Version comparison skipped (local={localVersion}, remote={remoteVersion}) — applying by checksum");
            return true;
        }
        if (remoteStamp < localStamp)
        {
            Log.Log("SelfUpdater", $"Downgrade blocked: local={localVersion}, remote={remoteVersion}");
            return false;
        }
        // Equal stamps are refused even though the checksums differed, so a rebuild that keeps the
        // same stamp is never applied.
        if (remoteStamp == localStamp)
        {
            Log.Log("SelfUpdater", $"Same version {remoteVersion} — skipping update");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Collects all digits of the version and parses them as a long.
    /// Returns null unless there are exactly 12 digits.
    /// </summary>
    private static long? ParseVersionStamp(string version)
    {
        // Every digit counts and separators are ignored. "1234.5678.9012" gives 123456789012,
        // while "1.2.3" has only 3 digits and returns null. Twelve digits always fit in a long.
        string digits = new string(version.Where(char.IsDigit).ToArray());
        return digits.Length == 12 ? long.Parse(digits) : null;
    }
}
