using System;
using System.Threading.Tasks;
using Velopack;

namespace Jalderia.App;

/// <summary>
/// Background update check. A found update can be downloaded, installed and the app restarted.
/// </summary>
public static class UpdateService
{
    /// <summary>Update feed URL.</summary>
    private const string FeedUrl = "https://updates.example/releases/v3/windows";

    /// <summary>Fires when a newer version is found.</summary>
    public static event Action<string>? UpdateAvailable;

    private static UpdateManager? _manager;
    private static UpdateInfo? _pending;

    public static bool HasPendingUpdate => _pending is not null;

    public static string? PendingVersion => _pending?.TargetFullRelease.Version.ToString();

    public static async Task CheckAsync()
    {
        try
        {
            // An update already found is re-announced without contacting the feed again.
            if (_pending is not null) { UpdateAvailable?.Invoke(PendingVersion ?? ""); return; }

            var manager = new UpdateManager(FeedUrl);
            // Builds not installed through the package installer never look for updates.
            if (!manager.IsInstalled) return; // not an installed build
            var update = await manager.CheckForUpdatesAsync();
            if (update is null) return;

            // The manager is kept with the update because the install step must use the same
            // instance that found it.
            _manager = manager;
            _pending = update;
            AppLog.Write($"update available: {update.TargetFullRelease.Version}");
            UpdateAvailable?.Invoke(update.TargetFullRelease.Version.ToString());
        }
        catch (Exception e)
        {
            AppLog.Write("update check failed: " + e.Message);
        }
    }

    /// <summary>Downloads the pending update, then applies it and restarts the app.</summary>
    public static async Task<bool> InstallPendingAsync(IProgress<int>? progress = null)
    {
        // Fields are copied locally so a concurrent check cannot swap them midway.
        var manager = _manager;
        var update = _pending;
        if (manager is null || update is null) return false;

        // Download failures are not caught here and reach the caller.
        await manager.DownloadUpdatesAsync(update, p => progress?.Report(p));
        AppLog.Write("update downloaded; restarting");
        // The restart ends this process, so the return below is normally not reached by the
        // caller.
        manager.ApplyUpdatesAndRestart(update);
        return true;
    }
}
