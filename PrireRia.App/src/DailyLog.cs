using System.IO;

namespace PrireRia.App;

/// <summary>
/// A log written to one file per day: "arbiter.log" becomes arbiter-2026-12-15.log beside it.
/// Files of the same name older than the retention are deleted when a new day starts. Safe to call
/// from any thread; writing never throws.
/// </summary>
public sealed class DailyLog
{
    // One lock per file, since several classes may log to the same one.
    private static readonly Dictionary<string, object> Locks = new(StringComparer.OrdinalIgnoreCase);

    private readonly string _dir;
    private readonly string _name;
    private readonly string _ext;
    private readonly int _retentionDays;
    private readonly object _lock;
    private DateOnly _day;

    private DailyLog(string path, int retentionDays)
    {
        _dir = Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".";
        _name = Path.GetFileNameWithoutExtension(path);
        _ext = Path.GetExtension(path);
        _retentionDays = retentionDays;
        lock (Locks)
        {
            var key = Path.GetFullPath(path);
            if (!Locks.TryGetValue(key, out var l)) Locks[key] = l = new object();
            _lock = l;
        }
    }

    public static DailyLog ForFile(string path, int retentionDays) => new(path, retentionDays);

    public void Log(string tag, string message)
    {
        var now = DateTime.Now;
        lock (_lock)
        {
            try
            {
                var today = DateOnly.FromDateTime(now);
                if (today != _day)
                {
                    _day = today;
                    Directory.CreateDirectory(_dir);
                    Prune(today);
                }
                File.AppendAllText(Path.Combine(_dir, $"{_name}-{today:yyyy-MM-dd}{_ext}"),
                    $"{now:yyyy-MM-dd HH:mm:ss} [{tag}] {message}{Environment.NewLine}");
            }
            catch (Exception) { }
        }
    }

    private void Prune(DateOnly today)
    {
        foreach (var file in Directory.EnumerateFiles(_dir, $"{_name}-*{_ext}"))
        {
            var stamp = Path.GetFileNameWithoutExtension(file)[(_name.Length + 1)..];
            if (DateOnly.TryParseExact(stamp, "yyyy-MM-dd", out var day) && day < today.AddDays(-_retentionDays))
                try { File.Delete(file); } catch (Exception) { }
        }
    }
}
