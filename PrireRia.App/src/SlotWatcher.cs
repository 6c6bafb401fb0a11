using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace PrireRia.App;

/// <summary>
/// Polls the offline schedule JSON every 10 seconds.
/// On slot start    → applies the slot's course URL and panel size.
/// On slot end      → resets the panel to idle dimensions.
/// On concert start → joins the concert's video room; leaves it on end.
///
/// Schedule items are matched against the current local time. Recurrence types:
///   once   — active during the slot window on recurrence.date
///   weekly — active when DateTime.DayOfWeek (0=Sun..6=Sat) is in recurrence.days
/// </summary>
public sealed class SlotWatcher
{
    private static readonly string             ScheduleFile = Path.Combine(AppConfig.ConfigDir, "schedule.json");
    private static readonly DailyLog           Log          = DailyLog.ForFile(Path.Combine(AppConfig.LogDir, "schedule.log"), 7);

    private readonly Browser.ChromiumWindowManager _chromium;
    private readonly string                   _email;   // for the schedule-attendance POST
    /// <summary>
    /// This client is also passed to AttendanceTracker.Finish for the attendance POST.
    /// </summary>
    private readonly HttpClient               _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private          System.Threading.Timer?  _timer;
    // The entry (slot or concert) currently applied; null when none is active.
    private volatile string?                  _activeEntryId;
    private          bool                     _openedBySlot; // true if this watcher opened the panel
    // Active attendance session for the current slot — Begin() at slot
    // start, Finish() at slot end (and on app Exit, for the "app closed
    // mid-slot" case).
    private          AttendanceTracker?       _tracker;

    public SlotWatcher(Browser.ChromiumWindowManager chromium, string email) { _chromium = chromium; _email = email; }

    public void Start()
    {
        Stop();
        _timer = new System.Threading.Timer(_ => Check(), null, TimeSpan.Zero, TimeSpan.FromSeconds(10));

        // If the app is closed with a slot still running, end the session on
        // the elapsed time rather than dropping it — see AttendanceTracker.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => _tracker?.Finish(_http, postRemainder: false);
    }

    public void Stop()
    {
        _timer?.Dispose(); _timer = null;
        // Attendance is finished before the active id is cleared, so a running slot's session is
        // closed rather than dropped.
        FinishAttendance();
        _activeEntryId   = null;
        _openedBySlot    = false;
    }

    private void Check()
    {
        try
        {
            var entries = LoadSchedule();
            var active  = FindActiveEntry(entries);

            if (active.HasValue)
            {
                var entry   = active.Value;
                var entryId = ScheduleJson.Str(entry, "entryId");
                // Only reapply on entry boundaries. Once a slot is active,
                // leave local panel/window changes alone until this entry
                // changes or reaches its endTime.
                if (entryId is not null && entryId != _activeEntryId)
                {
                    if (_activeEntryId is not null)
                    {
                        // Exit the previous entry's content cleanly before
                        // switching to this new one (could be a different
                        // type, so the cleanup path differs by isConcert
                        // captured at activation).
                        ExitActiveEntry();
                    }

                    var isConcert = ScheduleJson.Str(entry, "type") == "concert";
                    if (isConcert)
                        ApplyConcertSlot(entry);
                    else
                    {
                        ApplySlot(entry);
                        // Record attendance for the slot. Skipped on concert
                        // entries.
                        _tracker = AttendanceTracker.Begin(_email, entry, DateOnly.FromDateTime(DateTime.Now));
                    }
                    // These fields are set only after the apply call returns, so the next boundary
                    // routes its exit by the type that was actually applied.
                    _activeEntryId           = entryId;
                    _activeEntryIsConcert    = isConcert;
                    _activeConcertRoom       = isConcert ? ScheduleJson.Str(entry, "room") : null;
                }
            }
            else if (_activeEntryId is not null)
            {
                // The in-flight entry has ended. Reset back to the idle panel.
                ExitActiveEntry();
                _activeEntryId = null;
            }
        }
        catch (Exception ex) { Log.Log("SlotWatcher", $"Check error: {ex.Message}"); }
    }

    // Active entry's type and concert room — used to route ExitConcertSlot vs
    // ExitSlot when the entry boundary is reached.
    private          bool     _activeEntryIsConcert;
    private          string?  _activeConcertRoom;

    private void ExitActiveEntry()
    {
        // Concerts never open a tracker, so only the slot path finishes attendance.
        if (_activeEntryIsConcert) { ExitConcertSlot(); return; }
        FinishAttendance();
        ExitSlot();
    }

    /// <summary>
    /// End the current attendance session with the time-based rule, if one is
    /// open. Called on every slot boundary so a session never outlives
    /// the entry it was opened for.
    /// </summary>
    private void FinishAttendance()
    {
        // The field is cleared before Finish is called, so any later caller sees null instead of
        // the same session.
        var t = _tracker;
        _tracker = null;
        t?.Finish(_http, postRemainder: false);
    }

    private void ApplySlot(JsonElement entry)
    {
        // Missing values fall back as follows: the URL to ContentBaseUrl, the panel to top-right
        // 320x240, and every flag except forceOpen to true.
        var courseUrl = ScheduleJson.StrOr(ScheduleJson.Str(entry, "courseUrl"), AppConfig.ContentBaseUrl);
        var panel     = ScheduleJson.Get(entry, "panel");
        var position  = ScheduleJson.StrOr(ScheduleJson.Str(panel, "position"), "top-right");
        var w         = ScheduleJson.IntOr(ScheduleJson.Get(panel, "width"),  320);
        var h         = ScheduleJson.IntOr(ScheduleJson.Get(panel, "height"), 240);
        var forceOpen = ScheduleJson.BoolVal(ScheduleJson.Get(panel, "forceOpen"));
        var closable  = ScheduleJson.BoolValDef(ScheduleJson.Get(panel, "closable"),    true);
        var minimizable = ScheduleJson.BoolValDef(ScheduleJson.Get(panel, "minimizable"), true);
        var resizable = ScheduleJson.BoolValDef(ScheduleJson.Get(panel, "resizable"),  true);

        var slotName = ScheduleJson.StrOr(ScheduleJson.Str(entry, "courseName"), "");
        Log.Log("SlotWatcher", $"Slot started: {slotName} -> {courseUrl} [{position} {w}x{h}" +
                                (forceOpen       ? " forceOpen"    : "") +
                                (!closable       ? " !closable"    : "") +
                                (!minimizable    ? " !minimizable" : "") +
                                (!resizable      ? " !resizable"   : "") + "]");

        _chromium.NavigateTo(courseUrl);
        _chromium.ApplyPanel(position, w, h, closable, minimizable, resizable);

        // forceOpen: bring the panel to the foreground once per slot.
        // The teacher closing/minimizing/resizing stays their call until a new
        // active entry has been issued (Check() only re-applies on entry change).
        if (forceOpen && !_chromium.IsVisible)
        {
            // _openedBySlot is set only if the open succeeds, and this happens on a continuation
            // thread. ExitSlot reads it to decide whether to hide the panel.
            _chromium.OpenOrFocusAsync(courseUrl).ContinueWith(t =>
            {
                if (t.IsFaulted) Log.Log("SlotWatcher", $"Cannot force-open panel: {t.Exception?.GetBaseException().Message}");
                else { _openedBySlot = true; Log.Log("SlotWatcher", "Panel force-opened"); }
            });
        }
    }

    private void ApplyConcertSlot(JsonElement entry)
    {
        var room     = ScheduleJson.Str(entry, "room");
        // closable is passed on to the concert video panel.
        var closable = ScheduleJson.BoolValDef(ScheduleJson.Get(entry, "closable"), true);
        var title    = ScheduleJson.StrOr(ScheduleJson.Str(entry, "title"), "concert");

        if (string.IsNullOrEmpty(room))
        {
            Log.Log("SlotWatcher", $"Concert slot '{title}' has no room — skipping");
            return;
        }

        Log.Log("SlotWatcher", $"Concert slot started: {title} -> room '{room}' [closable={closable}]");
        // The join runs off the timer thread so the token fetch doesn't delay the next Check. A
        // failure is only logged, and the entry still counts as active.
        _ = Task.Run(async () =>
        {
            try
            {
                // The same identity string is used both to fetch the token and to join the room.
                var videoIdentity = $"{_email}:video";
                var (selvatoUrl, token) = await ArbiterServer.FetchSelvaToTokenAsync(room, videoIdentity);
                await ConcertVideoManager.WatchRoomAsync(
                    selvatoUrl, token, room, videoIdentity, closable);
            }
            catch (Exception ex) { Log.Log("SlotWatcher", $"Concert slot join failed for room '{room}': {ex.Message}"); }
        });
    }

    private void ExitConcertSlot()
    {
        var room = _activeConcertRoom;
        _activeConcertRoom = null;
        // A concert skipped for having no room stored null or "" here, so its end does nothing.
        if (string.IsNullOrEmpty(room)) return;
        Log.Log("SlotWatcher", $"Concert slot ended: room '{room}'");
        _ = Task.Run(async () =>
        {
            try { await ConcertVideoManager.StopWatchingRoomAsync(room); }
            catch (Exception ex) { Log.Log("SlotWatcher", $"Concert slot leave failed for room '{room}': {ex.Message}"); }
        });
    }

    private void ExitSlot()
    {
        Log.Log("SlotWatcher", "Slot ended");
        _chromium.ResetPanel();

        // Hide the panel only if it was opened by this watcher (not by the user)
        if (_openedBySlot && _chromium.IsVisible)
        {
            _chromium.HideWindow();
            Log.Log("SlotWatcher", "Panel hidden (was opened by slot)");
        }
        _openedBySlot = false;
    }

    /// <summary>
    /// Called after the teacher directly changes the panel (Width/Height/
    /// Position via the UI). Re-runs the panel settings of the active entry,
    /// or hides the panel and resets to idle dims if the current time is
    /// outside every active entry.
    /// </summary>
    public void ReapplyCurrentSlot()
    {
        try
        {
            var entries = LoadSchedule();
            var active  = FindActiveEntry(entries);
            if (active.HasValue)
            {
                var entry     = active.Value;
                // An entry that is not the applied one yet starts at its boundary, as Check starts it.
                if (ScheduleJson.Str(entry, "entryId") is { } newId && newId != _activeEntryId) { Check(); return; }
                var courseUrl = ScheduleJson.StrOr(ScheduleJson.Str(entry, "courseUrl"), AppConfig.ContentBaseUrl);
                var panel     = ScheduleJson.Get(entry, "panel");
                var position  = ScheduleJson.StrOr(ScheduleJson.Str(panel, "position"), "top-right");
                var w         = ScheduleJson.IntOr(ScheduleJson.Get(panel, "width"),  320);
                var h         = ScheduleJson.IntOr(ScheduleJson.Get(panel, "height"), 240);
                var forceOpen = ScheduleJson.BoolVal(ScheduleJson.Get(panel, "forceOpen"));
                var closable  = ScheduleJson.BoolValDef(ScheduleJson.Get(panel, "closable"),    true);
                var minimizable = ScheduleJson.BoolValDef(ScheduleJson.Get(panel, "minimizable"), true);
                var resizable = ScheduleJson.BoolValDef(ScheduleJson.Get(panel, "resizable"),  true);

                Log.Log("SlotWatcher", $"Reapplying active slot after direct control: {ScheduleJson.StrOr(ScheduleJson.Str(entry, "courseName"), courseUrl)}");
                _chromium.NavigateTo(courseUrl);
                _chromium.ApplyPanel(position, w, h, closable, minimizable, resizable);
                // Unlike ApplySlot, this opens the panel even when it is already visible, and it
                // does not mark the panel as opened by the slot.
                if (forceOpen) _ = _chromium.OpenOrFocusAsync(null);
                var entryId = ScheduleJson.Str(entry, "entryId");
                // Recording the id stops the next Check from treating this entry as new and
                // applying it again.
                if (entryId is not null)
                    _activeEntryId = entryId;
            }
            else
            {
                Log.Log("SlotWatcher", "No active slot after direct control — hiding panel");
                _chromium.ResetPanel();
                _chromium.HideWindow();
                // The entry that ended is exited as Check exits it: attendance, concert room.
                if (_activeEntryId is not null) ExitActiveEntry();
                _activeEntryId = null;
            }
        }
        catch (Exception ex)
        {
            Log.Log("SlotWatcher", $"ReapplyCurrentSlot error: {ex.Message}");
            // On error the panel is hidden rather than left with unknown settings.
            _chromium.HideWindow();
        }
    }

    /// <summary>
    /// Loads every entry in schedule.json. The file's array is the full
    /// schedule — slots and concerts mixed in whatever order the backend
    /// emitted them. SlotWatcher only consults the FIRST entry whose
    /// startTime–endTime window contains "now" (see FindActiveEntry).
    /// </summary>
    private static List<JsonElement> LoadSchedule()
    {
        if (!File.Exists(ScheduleFile)) return [];
        // Elements are cloned because they become unusable once the document is disposed. A root
        // that isn't an array yields no entries, and malformed JSON throws to the caller's catch.
        using var doc = JsonDocument.Parse(File.ReadAllText(ScheduleFile));
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return [];
        var list = new List<JsonElement>();
        foreach (var el in doc.RootElement.EnumerateArray()) list.Add(el.Clone());
        return list;
    }

    /// <summary>
    /// Finds the first schedule entry whose time window contains "now".
    /// Each entry is typed ({"type":"slot"|"concert", ...}) so the slot and
    /// concert schedules share a single feed. Returns null if none is active.
    /// </summary>
    private static JsonElement? FindActiveEntry(List<JsonElement> entries)
    {
        var now  = DateTime.Now;
        var todayDate = DateOnly.FromDateTime(now);
        var timeNow   = TimeOnly.FromDateTime(now);
        var dayOfWeek = (int)now.DayOfWeek;   // 0 = Sunday .. 6 = Saturday

        foreach (var entry in entries)
        {
            var startStr = ScheduleJson.Str(entry, "startTime");
            var endStr   = ScheduleJson.Str(entry, "endTime");
            if (startStr is null || endStr is null) continue;

            TimeOnly start, end;
            try
            {
                // Times must be exact 24-hour HH:mm, so "09:05" parses but "9:05" fails and the
                // entry is skipped.
                start = TimeOnly.ParseExact(startStr, "HH:mm");
                end   = TimeOnly.ParseExact(endStr,   "HH:mm");
            }
            catch { continue; }

            // The window is half-open: a 09:00–10:00 entry is active at 09:59 but not at 10:00. A
            // window that crosses midnight, such as 22:00–02:00, never matches.
            if (timeNow < start || timeNow >= end) continue;

            var recurrence = ScheduleJson.Get(entry, "recurrence");
            var recType    = ScheduleJson.Str(recurrence, "type");

            switch (recType)
            {
                case "once":
                    var onceDate = ScheduleJson.Str(recurrence, "date");
                    // DateOnly.TryParse uses the current culture, so which date formats are
                    // accepted depends on the machine's settings.
                    if (onceDate is null || !DateOnly.TryParse(onceDate, out var parsedOnce)) continue;
                    if (parsedOnce != todayDate) continue;
                    break;

                case "weekly":
                    var daysArr = ScheduleJson.Arr(recurrence, "days");
                    bool dayMatch = false;
                    foreach (var d in daysArr)
                        if (d.ValueKind == JsonValueKind.Number && d.TryGetInt32(out var di) && di == dayOfWeek)
                        { dayMatch = true; break; }
                    if (!dayMatch) continue;
                    break;

                default:
                    // A missing or unknown recurrence type skips the entry.
                    continue;
            }

            // The first match in file order wins, so overlapping entries resolve to whichever
            // appears first.
            return entry;
        }
        return null;
    }

}
