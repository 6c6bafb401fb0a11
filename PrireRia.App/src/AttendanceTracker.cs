using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace PrireRia.App;

/// <summary>
/// One pupil's presence in one schedule slot. Begin at slot start; Finish posts the attendance to
/// the content server with the minutes actually spent (time-based: from Begin to Finish, never past
/// the slot's end). With postRemainder, the rest of the slot up to its end counts as well.
/// </summary>
public sealed class AttendanceTracker
{
    private static readonly DailyLog Log = DailyLog.ForFile(Path.Combine(AppConfig.LogDir, "schedule.log"), 7);

    private readonly string _email;
    private readonly string? _entryId;
    private readonly string? _courseName;
    private readonly DateOnly _date;
    private readonly DateTime _started;
    private readonly DateTime? _slotEnd;
    private int _finished;

    private AttendanceTracker(string email, JsonElement entry, DateOnly date)
    {
        _email = email;
        _entryId = ScheduleJson.Str(entry, "entryId");
        _courseName = ScheduleJson.Str(entry, "courseName");
        _date = date;
        _started = DateTime.Now;
        if (TimeOnly.TryParseExact(ScheduleJson.Str(entry, "endTime"), "HH:mm", out var end))
            _slotEnd = date.ToDateTime(end);
    }

    public static AttendanceTracker Begin(string email, JsonElement entry, DateOnly date) => new(email, entry, date);

    /// <summary>Synchronous, since it also runs at process exit. A session is posted once.</summary>
    public void Finish(HttpClient http, bool postRemainder)
    {
        if (Interlocked.Exchange(ref _finished, 1) == 1) return;
        var now = DateTime.Now;
        var until = postRemainder && _slotEnd is { } end ? end
            : _slotEnd is { } cap && cap < now ? cap : now;
        var minutes = Math.Max(0, (int)(until - _started).TotalMinutes);
        try
        {
            using var response = http.PostAsJsonAsync(AppConfig.ContentBaseUrl, new Dictionary<string, object?>
            {
                ["command"] = "schedule:attendance",
                ["email"] = _email,
                ["entryId"] = _entryId,
                ["courseName"] = _courseName,
                ["date"] = _date.ToString("yyyy-MM-dd"),
                ["startedAt"] = _started.ToString("HH:mm"),
                ["minutes"] = minutes,
            }).GetAwaiter().GetResult();
            response.EnsureSuccessStatusCode();
            Log.Log("Attendance", $"{_entryId} {_email}: {minutes} min");
        }
        catch (Exception ex)
        {
            Log.Log("Attendance", $"post failed for {_entryId}: {ex.Message}");
        }
    }
}
