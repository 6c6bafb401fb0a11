using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace PrireRia.App;

/// <summary>
/// Background loop: every 15 s reads school chat files + the dispatcher's call
/// directory, and fires a toast + the frontend unread badge for any new message
/// or incoming call. The class is kept named ChatPoller (call site in App.xaml.cs)
/// even though its scope grew to include calls.
///
/// First poll after login seeds _lastSeenTs to the file's current max ts AND
/// keeps any pre-existing call records out of the alert pipeline, so
/// logging in mid-call (or after a missed call lingered in the dispatcher
/// dir) doesn't spam you with stale toasts.
/// </summary>
public sealed class ChatPoller
{
    /// <summary>
    /// Also the tick rate that the 60 s stale-call cutoff in CheckCalls is measured against, so a
    /// ringing record is seen on roughly four consecutive polls.
    /// </summary>
    private const int PollSeconds = 15;
    private const int MaxSnippet = 60;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly DailyLog Log = DailyLog.ForFile(Path.Combine(AppConfig.LogDir, "chat-poll.log"), 7);

    private readonly TrayIconManager _tray;
    private readonly string _email;
    /// <summary>
    /// Timer callbacks run on thread-pool threads, so the state here is volatile or held in
    /// concurrent collections. A tick that finds the previous poll still running is skipped
    /// (_polling), so two polls never read the same mark.
    /// </summary>
    private volatile bool _seeded;
    private System.Threading.Timer? _timer;
    private int _polling;
    private readonly ConcurrentDictionary<string, long> _lastSeenTs = new();
    private readonly ConcurrentDictionary<string, string> _groupNames = new(); // gid → human name

    // roomIds we've already fired a notification for in this session.
    // Cleared on Stop/Start. Prevents toast spam across polls for the
    // few seconds a call record sits in sw_calls before the caller's
    // cleanup or heartbeat-expiry removes it.
    private readonly ConcurrentDictionary<string, byte> _notifiedCallRooms = new();

    public ChatPoller(TrayIconManager tray, string email)
    {
        _tray = tray;
        _email = email;
    }

    public void Start()
    {
        // Disposing the old timer and clearing state first means a repeated Start never leaves two
        // timers, and the next poll seeds again.
        Stop();
        // A due time of zero makes the seeding poll run immediately rather than after the first 15
        // s.
        _timer = new System.Threading.Timer(_ =>
        {
            if (Interlocked.Exchange(ref _polling, 1) != 0) return;
            try { Poll(); } finally { Volatile.Write(ref _polling, 0); }
        }, null, TimeSpan.Zero, TimeSpan.FromSeconds(PollSeconds));
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
        _lastSeenTs.Clear();
        _groupNames.Clear();
        _notifiedCallRooms.Clear();
        _seeded = false;
    }

    private void Poll()
    {
        try
        {
            var groups = FetchGroups();
            if (groups is null) return; // not logged in yet or network error

            // Only the local-date file is read. _lastSeenTs is keyed by group alone, so after
            // midnight the new day's file is compared against the previous day's highest ts.
            var today = DateOnly.FromDateTime(DateTime.Now).ToString("yyyy-MM-dd");

            foreach (var gid in groups)
            {
                if (string.IsNullOrEmpty(gid)) continue;
                var path = $"chats/{gid}/{today}.jsonl";
                var content = ReadFile(path);
                // A group with no file yet at the first poll has seen nothing: its first lines are new.
                if (content is null) { if (!_seeded) _lastSeenTs.TryAdd(gid, 0); continue; }
                CheckMessages(gid, content);
            }

            // Fire call alerts BEFORE flipping _seeded on the first
            // poll — otherwise the seed path back-fills every record
            // currently sitting in sw_calls into _notifiedCallRooms
            // and they never fire.
            CheckCalls(groups);

            // This is reached only when a whole poll finishes without throwing. A null group list
            // or an exception leaves _seeded false, and the next poll seeds instead of alerting.
            _seeded = true;
        }
        catch (Exception ex)
        {
            Log.Log("chat-poll", $"poll error: {ex.Message}");
        }
    }

    private void CheckCalls(List<string> groups)
    {
        var nowTs = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        foreach (var gid in groups)
        {
            if (string.IsNullOrEmpty(gid)) continue;
            try
            {
                var req = new Dictionary<string, string?>
                {
                    ["command"] = "var:get",
                    ["path"]    = "sw_calls/" + gid,
                    ["key"]     = AppConfig.SwApiKey,
                };
                using var doc = Post(req);
                var root = doc.RootElement;
                if (Str(root, ".status") != "ok") continue;
                if (!root.TryGetProperty(".value", out var value)
                    || value.ValueKind != JsonValueKind.Object) continue;

                var roomId = Str(value, "roomId");
                var from   = Str(value, "from");
                var mode   = Str(value, "mode");
                var ts     = LongVal(value, "ts");

                if (roomId is null || from is null) continue;
                if (string.Equals(_email, from, StringComparison.OrdinalIgnoreCase)) continue; // our own call
                // A missing or non-numeric ts reads as 0, so nowTs - 0 is far above 60 and the
                // record is skipped.
                if (nowTs - ts > 60) continue; // stale record, caller gone without cleanup

                if (!_seeded)
                {
                    // First poll: don't alert over a pre-existing
                    // ringing entry. This matches the message path,
                    // which also seeds on the first poll so logging
                    // in mid-call doesn't fire a late alert.
                    _notifiedCallRooms.TryAdd(roomId, 0);
                    continue;
                }
                // TryAdd fails for a roomId already present, so each room produces at most one
                // toast until Stop clears the set.
                if (!_notifiedCallRooms.TryAdd(roomId, 0)) continue; // already alerted this roomId

                var groupName = ResolveGroupName(gid);
                var icon = mode == "video" ? "📹" : "📞";
                // A null mode still gets the 📞 icon and reads "Incoming audio call".
                var caption = $"{icon} Incoming {mode ?? "audio"} call from {SenderLabel(from)}";
                _tray.NotifyIncomingCall(groupName, caption, roomId);
                Log.Log("chat-poll", $"call notify gid={gid} from={from} room={roomId}");
            }
            catch (Exception ex)
            {
                Log.Log("chat-poll", $"call check error gid={gid}: {ex.Message}");
            }
        }
    }

    private void CheckMessages(string gid, string jsonlContent)
    {
        // A group first read after the first poll (joined mid-session) is seeded like the first poll.
        var known = _lastSeenTs.TryGetValue(gid, out var lastSeen);
        // Starting from lastSeen keeps the stored high-water mark from moving backwards when the
        // file holds only older lines.
        long maxTs = lastSeen;

        foreach (var line in jsonlContent.Split('\n'))
        {
            var trimmed = line.Trim();
            if (trimmed.Length == 0) continue;

            JsonElement msg;
            try
            {
                using var doc = JsonDocument.Parse(trimmed);
                if (doc.RootElement.ValueKind != JsonValueKind.Object) continue;
                // Clone is required because the element must outlive the JsonDocument disposed at
                // the end of this block.
                msg = doc.RootElement.Clone();
            }
            catch { continue; }

            var ts   = LongVal(msg, "ts");
            var from = Str(msg, "from");
            // Lines without a numeric ts or a string sender are ignored entirely and do not
            // advance maxTs.
            if (ts == 0 || from is null) continue;
            // This runs before the own-message check, so our own messages still advance the mark.
            // Example: lastSeen 100, own line ts 150 → the stored mark becomes 150.
            if (ts > maxTs) maxTs = ts;

            if (string.Equals(_email, from, StringComparison.OrdinalIgnoreCase)) continue; // own message
            if (ts <= lastSeen) continue; // already notified in a previous poll
            if (!_seeded || !known) continue; // a group's first read just seeds maxTs

            var groupName = ResolveGroupName(gid);
            var snippet = BuildSnippet(msg);
            var sender = SenderLabel(from);
            _tray.ShowChatNotification(groupName, $"{sender}: {snippet}");
            Log.Log("chat-poll", $"notify gid={gid} from={from} ts={ts}");
        }

        // The mark is written once, after the whole file is scanned. A parse failure on one line
        // never stops later lines from counting.
        _lastSeenTs[gid] = maxTs;
    }

    private List<string>? FetchGroups()
    {
        var req = new Dictionary<string, string?>
        {
            ["command"] = "group:getUserGroups",
            ["user"]    = _email,
            ["key"]     = AppConfig.SwApiKey,
        };
        using var doc = Post(req);
        var root = doc.RootElement;
        if (Str(root, ".status") != "ok") return null;
        if (!root.TryGetProperty("groups", out var groups) || groups.ValueKind != JsonValueKind.Array)
            return null;
        var result = new List<string>();
        foreach (var g in groups.EnumerateArray())
        {
            if (g.ValueKind == JsonValueKind.String)
                result.Add(g.GetString() ?? "");
            else if (g.ValueKind == JsonValueKind.Object)
                result.Add(Str(g, "group_id") ?? "");
        }
        return result;
    }

    private string? ReadFile(string path)
    {
        var req = new Dictionary<string, string?>
        {
            ["command"] = "file:read",
            ["path"]    = path,
            ["key"]     = AppConfig.SwApiKey,
        };
        using var doc = Post(req);
        return ParseFileReadResponse(doc.RootElement);
    }

    private string? FetchGroupName(string gid)
    {
        try
        {
            var req = new Dictionary<string, string?>
            {
                ["command"]  = "group:get",
                ["group_id"] = gid,
                ["key"]      = AppConfig.SwApiKey,
            };
            using var doc = Post(req);
            var root = doc.RootElement;
            if (Str(root, ".status") != "ok") return null;
            if (!root.TryGetProperty("group", out var gr) || gr.ValueKind != JsonValueKind.Object) return null;
            if (!gr.TryGetProperty("meta", out var meta) || meta.ValueKind != JsonValueKind.Object) return null;
            return Str(meta, "name");
        }
        catch { return null; }
    }

    /// <summary>
    /// The resolved name, including the "Chat" fallback, is cached until Stop. A failed lookup is
    /// therefore not retried during the session.
    /// </summary>
    private string ResolveGroupName(string gid)
        => _groupNames.GetOrAdd(gid, id =>
        {
            var name = FetchGroupName(id);
            return string.IsNullOrEmpty(name) ? "Chat" : name;
        });

    private static JsonDocument Post(Dictionary<string, string?> payload)
    {
        // This blocks the calling thread until the request completes, with the 10 s client timeout
        // applying to each request.
        using var response = Http.PostAsJsonAsync(AppConfig.AuthBaseUrl, payload).GetAwaiter().GetResult();
        var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        return JsonDocument.Parse(text);
    }

    private static string? ParseFileReadResponse(JsonElement root)
    {
        try
        {
            if (Str(root, ".status") != "ok") return null;
            var b64 = Str(root, "content");
            if (b64 is null) return null;
            // The file content arrives as base64-encoded UTF-8. Malformed base64 yields null, and
            // the file is treated as absent.
            return Encoding.UTF8.GetString(Convert.FromBase64String(b64));
        }
        catch { return null; }
    }

    private static string SenderLabel(string email)
    {
        var at = email.IndexOf('@');
        return at > 0 ? email[..at] : email;
    }

    // attachments may be present alongside text; prefer text so the toast matches
    // what the recipient reads in the chat pane rather than a generic label.
    private static string BuildSnippet(JsonElement msg)
    {
        var text = Str(msg, "text");
        if (!string.IsNullOrWhiteSpace(text))
        {
            text = text.Replace('\n', ' ').Trim();
            // Example: 75 characters of text → the first 60 plus "…".
            return text.Length <= MaxSnippet ? text : text[..MaxSnippet] + "…";
        }
        // Attachments only — using a label avoids a second HTTP round-trip
        // from the tray hot path.
        if (msg.TryGetProperty("attachments", out var att) && att.ValueKind == JsonValueKind.Array && att.GetArrayLength() > 0)
            return "[attachment]";
        // With neither text nor attachments, the toast reads "sender: " with nothing after it.
        return "";
    }

    private static string? Str(JsonElement node, string key)
    {
        if (node.ValueKind != JsonValueKind.Object) return null;
        // Non-string values return null, so a numeric "from" counts as missing.
        return node.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }

    private static long LongVal(JsonElement node, string key)
    {
        if (node.ValueKind != JsonValueKind.Object) return 0;
        if (!node.TryGetProperty(key, out var v)) return 0;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n)) return n;
        // Numeric strings are accepted as well. Anything else returns 0, which the callers treat
        // as "no timestamp".
        if (v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out var s)) return s;
        return 0;
    }
}
