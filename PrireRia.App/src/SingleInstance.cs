using System.IO;

namespace PrireRia.App;

/// <summary>
/// Ensures only one PrireRia process runs at a time.
///
/// Uses an exclusive file-lock in the config directory — no Windows kernel
/// mutex handles needed, no external dependencies.
/// </summary>
public static class SingleInstance
{
    /// <summary>
    /// The stream is held open for the whole process lifetime. The OS drops the lock when the
    /// process dies, so a leftover lock file from a crashed run blocks nothing.
    /// </summary>
    private static FileStream? _lockStream;
    private static readonly DailyLog Log = DailyLog.ForFile(Path.Combine(AppConfig.LogDir, "app.log"), 7);

    /// <summary>
    /// Attempts to acquire the single-instance lock.
    /// Returns <c>true</c> if this process is the first/only instance;
    /// returns <c>false</c> if another instance already holds the lock.
    /// </summary>
    public static bool Acquire()
    {
        try
        {
            Directory.CreateDirectory(AppConfig.ConfigDir);
            _lockStream = new FileStream(
                AppConfig.InstanceLockFile,
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None);   // exclusive — throws IOException if already locked

            // Release the lock cleanly on exit.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Release();
            Log.Log("SingleInstance", $"Lock acquired (pid={Environment.ProcessId})");
            return true;
        }
        catch (IOException)
        {
            Log.Log("SingleInstance", "Lock already held by another process — exiting");
            return false;   // another instance holds the lock
        }
        catch (Exception ex)
        {
            // Unexpected error — log and allow startup anyway (fail-open is safer
            // than silently refusing to start).
            Console.Error.WriteLine("[SingleInstance] Could not acquire lock: " + ex.Message);
            // Any error other than IOException (such as access denied) returns true, so startup
            // continues without holding the lock.
            Log.Log("SingleInstance", $"Could not acquire lock: {ex.Message} — allowing startup anyway");
            return true;
        }
    }

    /// <summary>
    /// Checks whether another PrireRia process already holds the single-instance lock.
    /// Uses only a file-lock probe.
    /// </summary>
    public static bool IsHeldByAnotherProcess(string lockFile)
    {
        try
        {
            // The probe opens and disposes at once, so it holds the lock only for an instant.
            // Called from the process that already holds the lock, it returns true.
            using var probe = new FileStream(lockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (IOException)
        {
            return true;
        }
        catch
        {
            // Fail closed: if the probe cannot distinguish "locked" from
            // "broken", report the lock as held.
            return true;
        }
    }

    /// <summary>
    /// This runs on ProcessExit, including exits through Environment.Exit.
    /// </summary>
    private static void Release()
    {
        Log.Log("SingleInstance", $"Lock released (pid={Environment.ProcessId})");
        try { _lockStream?.Dispose(); } catch { /* best-effort */ }
        _lockStream = null;
    }
}
