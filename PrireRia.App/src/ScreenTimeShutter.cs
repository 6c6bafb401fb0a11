/*
 * Locks the screen when enforced screen time runs out. A poll timer fetches limits and balance
 * from a remote plugin over HTTP and caches them in volatile static fields. A one-second gate
 * timer reads those fields and shows or hides full-screen WebView2 overlay windows on every
 * monitor, depending on which process owns the foreground window. While the balance is still
 * positive, each gate tick instead counts seconds spent in non-allowed apps and posts a one-coin
 * deduction each time a threshold is reached. Start must run first, since both timers depend on
 * the email and window manager it stores; Stop resets all shared state and closes every overlay.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using System.Windows.Interop;
using System.Windows.Forms;
using PrireRia.App.Browser;
using PrireRia.App.Shutter;

namespace PrireRia.App;

/// <summary>
/// Screen-time gating (parental-control analogue).
///
/// Polls the SquirrelEduBalance plugin (getLimits + getBalance) every PollSecs and
/// runs a 1 s gate tick. When enforcement is on and the balance is exhausted, a
/// full-screen overlay covers every screen whenever a non-allowed app is in the
/// foreground.
///
/// DORMANT UNTIL ENFORCED. enforce=false (learn-only) → the gate never shows.
///
/// Two mechanisms:
/// 1. BALANCE GATE: GateTick() shows or hides the overlay based on the cached
///    enforcement flag, balance and foreground app.
/// 2. TIME SPEND: while the balance is still positive, TickSpend() calls
///    adjustBalance once per SecondsPerCoin of non-allowed foreground time.
/// </summary>
public static class ScreenTimeShutter
{
    /// <summary>
    /// The server is asked for limits and balance this often. Between polls the gate works from
    /// cached values, so a balance change made elsewhere on the server can take up to this long to
    /// take effect.
    /// </summary>
    private const int PollSecs = 60;
    /// <summary>
    /// This is also the unit of TickSpend's counter, which adds exactly one second per tick.
    /// Changing this interval without changing TickSpend would skew the spend rate.
    /// </summary>
    private const int GateTickMs = 1000;

    /// <summary>
    /// Shown only on real lock overlays; the manual preview passes its own heading and subtext.
    /// </summary>
    private const string LockedHeading = "Учебное время закончилось";
    private const string LockedSubtext = "Заработай ещё образовательной валюты, чтобы продолжить";

    /// <summary>
    /// Both timers are null after Stop. Their callbacks run on thread-pool threads, so all window
    /// work is marshalled through the WPF dispatcher.
    /// </summary>
    private static System.Threading.Timer? _pollTimer;
    private static System.Threading.Timer? _gateTimer;
    /// <summary>
    /// A null value means the shutter is stopped, and RefreshAsync returns at once.
    /// </summary>
    private static string? _email;
    private static ChromiumWindowManager? _chromium;

    /// <summary>
    /// This flag records intent rather than the existence of windows. It is set before any overlay
    /// exists and cleared by HideShutter, which lets an in-progress creation see that a hide
    /// happened while it was awaiting.
    /// </summary>
    private static volatile bool _shown;
    /// <summary>
    /// True while CreateAndShowOverlaysAsync runs. It stops a second window set from being created,
    /// and it makes GateTick leave the screen alone while the new windows may hold focus before
    /// their handles are recorded.
    /// </summary>
    private static volatile bool _creatingOverlays;

    /// <summary>
    /// These two flags play the same roles for the manual preview, which is tracked apart from the
    /// real lock.
    /// </summary>
    private static volatile bool _manualShown;
    private static volatile bool _creatingManualOverlays;
    /// <summary>
    /// Enforcement and lock flags come from the last poll and are reset to false on any failure.
    /// GateTick acts only when both are true.
    /// </summary>
    private static volatile bool _enforceOn;
    private static volatile bool _active;
    /// <summary>
    /// The last balance known from getBalance, adjustBalance or an on-demand fetch. Failed calls
    /// leave it unchanged, so overlays keep showing the previous value.
    /// </summary>
    private static long _lastBalance;

    // Cached credentials for the plugin gate calls, loaded from CredentialStore
    // in RefreshAsync. Kept private and never persisted from here.
    private static string? _cachedUser;
    private static string? _cachedPass;

    // ── Time spend ────────────────────────────────────────────────────────────
    // TickSpend() fires once per gate tick while the lock is not active and only
    // calls adjustBalance when SecondsPerCoin seconds of non-allowed foreground
    // time have accumulated.
    // _spendInFlight guards against overlapping adjustBalance calls when the
    // threshold is reached while a previous call is still in flight.
    private const double SecondsPerCoin = 72d;
    /// <summary>
    /// Counts uncharged seconds of non-allowed foreground time, and the remainder carries over
    /// after a charge. Reaching 72 charges a coin and drops the count back to 0. While a call is in
    /// flight the count keeps growing (73, 74, …), so the first tick after the call ends charges at
    /// once and keeps the excess, for example 75 leaves 3.
    /// </summary>
    private static double _spendAccumulatedSeconds;
    private static volatile bool _spendInFlight;

    // ── Lessons deep-link ("Открыть мои уроки") ─────────────────────────────
    // Portal page that lists the child's assigned lessons.
    private const string LessonsUrl = "https://learning-portal.example/portal/main.html";

    // Foreground focus reader.
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    /// <summary>
    /// Writes the owning process id to processId; a pid of 0 means the handle could not be
    /// resolved.
    /// </summary>
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    /// <summary>
    /// Hardcoded communication allow-list. The server's rules.allowed_apps can only
    /// ADD to it, never remove.
    ///
    /// Matching is by Win32 executable basename (Process.ProcessName), case-insensitively.
    /// No code-sign / Authenticode verification is performed.
    /// </summary>
    private static readonly HashSet<string> BaselineAllowed = new(StringComparer.OrdinalIgnoreCase)
    {
        "whatsapp",
        "discord",
        "telegram",
    };

    // Separate log file for shutter events, 7-day retention.
    private static readonly DailyLog Log = DailyLog.ForFile(
        Path.Combine(AppConfig.LogDir, "shutter.log"), retentionDays: 7);

    // Separate HttpClient with a 15 s timeout.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// Starts the background polling timer for <paramref name="email"/>.
    /// Stops any prior run first.
    /// </summary>
    public static void Start(string email, ChromiumWindowManager chromium)
    {
        // Stopping first disposes any earlier timers and closes overlays, so two timer pairs never
        // write the same static fields.
        Stop();
        _email = email;
        _chromium = chromium;
        Log.Log("ScreenTimeShutter", $"Starting for {email}");
        // The guard is only started here; GateTick sets its Enabled flag on every tick.
        VirtualDesktopGuard.Start();
        // A due time of zero makes the first refresh run at once, and the gate starts one second
        // later. Until a refresh succeeds, _enforceOn stays false and the gate keeps everything
        // hidden.
        _pollTimer = new System.Threading.Timer(_ => _ = RefreshAsync(), null,
            TimeSpan.Zero, TimeSpan.FromSeconds(PollSecs));
        _gateTimer = new System.Threading.Timer(_ => GateTick(), null,
            TimeSpan.FromSeconds(1), TimeSpan.FromMilliseconds(GateTickMs));
    }

    /// <summary>Stops both timers, clears state, closes overlays if shown.</summary>
    public static void Stop()
    {
        _pollTimer?.Dispose();
        _pollTimer = null;
        _gateTimer?.Dispose();
        _gateTimer = null;
        _email = null;
        _chromium = null;
        _enforceOn = false;
        _active = false;
        // A new set replaces the old one instead of being cleared, so a reader on another thread
        // sees either the old set or the new one.
        _extraAllowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _snoozedUntil = DateTime.MinValue;
        _spendAccumulatedSeconds = 0;
        _cachedUser = null;
        _cachedPass = null;
        VirtualDesktopGuard.Stop();
        // Both hide helpers return early when nothing is shown, so calling Stop before anything
        // was started costs nothing.
        HideShutter();
        HideManualPreview();
    }

    /// <summary>
    /// Test/preview hook: force the active lock state, bypassing the network poll.
    /// _lastBalance is left as-is so the next GateTick shows/hides with the latest
    /// known balance.
    /// </summary>
    public static void TestSetActive(bool active)
    {
        // With both flags true, the next GateTick locks using whatever _lastBalance holds. The
        // next poll overwrites both flags from the server response.
        _enforceOn = active;
        _active = active;
        Log.Log("ScreenTimeShutter", $"TestSetActive({active}) via ArbiterServer /test/shutter");
    }

    /// <summary>
    /// Hit SquirrelEduBalance getLimits + getBalance with the stored credentials and
    /// categorically overwrite _enforceOn / _lastBalance / _extraAllowed from the
    /// response. Any failure (network error, plugin error) fails open.
    /// Called by the poll timer (immediately, then every PollSecs).
    /// </summary>
    private static async Task RefreshAsync()
    {
        // The email is read once, so a concurrent Stop cannot change it partway through the
        // refresh.
        var email = _email;
        if (email == null) return;
        try
        {
            // Read stored creds; fall back to (email, "") if the store is empty.
            var (user, pass) = CredentialStore.Load() ?? (email, "");
            // Credentials are cached before any network call, so TickSpend and the preview have
            // them even if this refresh then fails.
            _cachedUser = user;
            _cachedPass = pass;

            // ── getLimits ──────────────────────────────────────────────────
            var limits = await CallPluginAsync("SquirrelEduBalance", "getLimits", user, pass);

            // Enforcement is on only when rules.enforce is the JSON literal true. A string "true",
            // the number 1, or a missing field all leave it off.
            bool enforce = limits is { } limEl &&
                           limEl.TryGetProperty("rules", out var limRules) &&
                           limRules.TryGetProperty("enforce", out var limEnforce)
                           && limEnforce.ValueKind == JsonValueKind.True;

            _enforceOn = enforce; // categorical overwrite — fail-open (false = no gate)

            // The set is built fully before being swapped in at 194, so readers never see a
            // half-filled list.
            var extraAllowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (limits is { } limEl2 &&
                limEl2.TryGetProperty("rules", out var limRules2) &&
                limRules2.TryGetProperty("allowed_apps", out var allowedApps) &&
                allowedApps.ValueKind == JsonValueKind.Array)
            {
                foreach (var app in allowedApps.EnumerateArray())
                {
                    // GetString throws for array items that are neither strings nor null. That
                    // throw lands in the catch below, which turns enforcement off.
                    var name = app.GetString();
                    if (!string.IsNullOrWhiteSpace(name))
                        extraAllowed.Add(StripExe(name));
                }
            }
            _extraAllowed = extraAllowed; // categorical overwrite

            // Not enforced — no gate, skip balance fetch entirely.
            if (!enforce) { _active = false; return; }

            // ── getBalance ─────────────────────────────────────────────────
            var balanceResult = await CallPluginAsync("SquirrelEduBalance", "getBalance", user, pass);

            // The balance must be a JSON number. A fractional number passes this check, but
            // GetInt64 below then throws, and the catch fails open.
            if (balanceResult is not { } balEl ||
                !balEl.TryGetProperty("balance", out var balProp) ||
                balProp.ValueKind != JsonValueKind.Number)
            {
                // Plugin error / wrong body / network failure — fail open, preserve _lastBalance.
                Log.Log("ScreenTimeShutter", "getBalance failed/unparseable — failing open (no shutter)");
                _enforceOn = false;
                _active = false;
                return;
            }

            _lastBalance = balProp.GetInt64();
            // A balance of 0 or less activates the lock, while a balance of 3, for instance,
            // leaves it off so that TickSpend starts spending.
            _active = _lastBalance <= 0;
        }
        catch (Exception ex)
        {
            // This also covers the 15 s HTTP timeout, which surfaces as an exception.
            Log.Log("ScreenTimeShutter", $"Refresh error — failing open: {ex.Message}");
            _enforceOn = false;
            _active = false;
        }
    }

    /// <summary>
    /// Gate timer callback (every GateTickMs).
    /// Shows the shutter when enforcement is on, balance ≤ 0 and the foreground is NOT
    /// allowed. Hides it when the foreground IS allowed (study/comm apps or this
    /// app's own process).
    /// fail-open: enforce=false OR balance>0 → never shows.
    /// </summary>
    private static void GateTick()
    {
        // enforce=false OR snoozed → never shows.
        bool snoozed = DateTime.UtcNow < _snoozedUntil;
        // Both branches turn off the virtual-desktop guard and hide the overlay, so leaving
        // enforcement or entering a snooze unlocks on the very next tick.
        if (!_enforceOn || snoozed)
        {
            VirtualDesktopGuard.Enabled = false;
            HideShutter();
            return;
        }

        // Enforced but not yet exhausted: there is nothing to show, and this tick is counted
        // toward spending instead.
        if (!_active)
        {
            VirtualDesktopGuard.Enabled = false;
            HideShutter();
            TickSpend();
            return;
        }

        // Virtual-desktop guard is on while locked, except in test shutter mode.
        VirtualDesktopGuard.Enabled = !AppConfig.TestShutterMode;

        // This is read once per tick, and both the overlay check and the allow check use this same
        // handle.
        var fg = GetForegroundWindow();

        // Our own overlay windows become the OS foreground while the shutter is
        // visible. Match by window HANDLE so they are never mistaken for a
        // non-allowed foreground app. While they are still being created, the first of them
        // can be the foreground before its handle is known.
        lock (_overlayLock)
        {
            // Returning here keeps the overlay and skips the allow check. Without it, the
            // overlay's own focus would be judged as some other app's window.
            if (_creatingOverlays || _overlayHandles.Contains(fg)) { return; } // our own overlay stays shown
        }

        // Because the hide empties the overlay set, a later non-allowed foreground creates a fresh
        // set of windows rather than reusing old ones.
        if (IsForegroundAllowed(fg))
        {
            HideShutter();
        }
        else
        {
            ShowShutter(_lastBalance);
        }
    }

    /// <summary>
    /// Called every gate tick while enforcement is on and the lock is not active.
    /// Accumulates seconds with a non-allowed app in the foreground, fires
    /// adjustBalance when SecondsPerCoin is reached.
    /// Fire-and-forget; fail silently on error (next threshold retries).
    /// </summary>
    private static void TickSpend()
    {
        // Time in allowed apps neither adds to nor resets the counter.
        if (IsForegroundAllowed(GetForegroundWindow()))
            return;

        // Each call stands for one gate tick, that is one second.
        _spendAccumulatedSeconds++;

        if (_spendAccumulatedSeconds < SecondsPerCoin || _spendInFlight)
            return;

        // Subtracting the threshold, instead of zeroing, keeps any seconds that built up while a
        // call was in flight.
        _spendAccumulatedSeconds -= SecondsPerCoin;

        var user = _cachedUser;
        var pass = _cachedPass;
        // This clause only returns early; the 72 seconds were already taken off the counter above.
        if (user == null) return;

        // The flag is set before Task.Run, so the very next tick sees the call as in flight.
        _spendInFlight = true;
        Task.Run(async () =>
        {
            try
            {
                // Every value is a string because the body is a string dictionary, so the delta is
                // sent as "-1".
                var body = new Dictionary<string, string>
                {
                    ["command"]    = "plugin:call",
                    ["plugin"]     = "SquirrelEduBalance",
                    ["query"]      = "adjustBalance",
                    ["email"]      = user,
                    ["password"]   = pass ?? "",
                    ["delta"]      = "-1",
                    ["reason"]     = "screen_time_spend",
                    ["source"]     = "ScreenTimeShutter",
                    ["key"]        = "YOUR_PLUGIN_KEY",
                };
                using var resp = await Http.PostAsJsonAsync(AppConfig.ContentBaseUrl, body);
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                // The cache is updated only on an ok reply that carries a numeric balance. When it
                // reaches 0, _active flips and the next GateTick takes the lock path.
                if (doc.RootElement.TryGetProperty("result", out var res) &&
                    res.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True &&
                    res.TryGetProperty("balance", out var bal) && bal.ValueKind == JsonValueKind.Number)
                {
                    _lastBalance = bal.GetInt64();
                    _active = _lastBalance <= 0;
                    Log.Log("ScreenTimeShutter", $"Spent 1 coin, balance now {_lastBalance}");
                }
            }
            catch (Exception ex)
            {
                Log.Log("ScreenTimeShutter", $"Spend error (not fatal, will retry next threshold): {ex.Message}");
            }
            finally
            {
                // Cleared whatever the outcome, so a failed call never stops later charges.
                _spendInFlight = false;
            }
        });
    }

    /// <summary>
    /// Return true if the window's owning process is this app or a baseline/extra
    /// allowed app. May be called on any thread.
    /// On any exception: fail open (return true).
    /// </summary>
    private static bool IsForegroundAllowed(nint hwnd)
    {
        try
        {
            // With no foreground window, for example during a window switch, nothing is locked.
            if (hwnd == IntPtr.Zero) return true;
            GetWindowThreadProcessId(hwnd, out var pid);
            if (pid == 0) return true;
            // Any window owned by this process counts as allowed, overlays included.
            if (pid == (uint)Environment.ProcessId) return true;
            // This throws if the process has already exited; the catch then treats the window as
            // allowed.
            using var proc = Process.GetProcessById((int)pid);
            var name = proc.ProcessName; // no ".exe" suffix
            // ProcessName has no extension, which matches how StripExe normalises the server's
            // entries.
            return BaselineAllowed.Contains(name) || _extraAllowed.Contains(name);
        }
        catch
        {
            return true; // fail open
        }
    }

    /// <summary>
    /// Strip a trailing ".exe" (case-insensitive) so allow-list entries can be
    /// specified either with or without the extension.
    /// </summary>
    private static string StripExe(string name)
    {
        name = name.Trim();
        // For example, "App.EXE" becomes "App", while "App" and "Appexe" are returned as they are.
        return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? name[..^4]
            : name;
    }

    /// <summary>
    /// Post a plugin:call request. Returns the "result" element on success, null on any failure.
    /// </summary>
    private static async Task<JsonElement?> CallPluginAsync(
        string plugin, string query, string email, string password)
    {
        // RefreshAsync, TickSpend and FetchBalanceOnDemandAsync all post to the same endpoint;
        // only the query and extra fields differ.
        var body = new Dictionary<string, string>
        {
            ["command"]  = "plugin:call",
            ["plugin"]   = plugin,
            ["query"]    = query,
            ["email"]    = email,
            ["password"] = password,
            ["key"]      = "YOUR_PLUGIN_KEY",
        };
        // The HTTP status is not checked; the body is parsed either way, and a body that is not
        // JSON throws to the caller.
        using var resp = await Http.PostAsJsonAsync(AppConfig.ContentBaseUrl, body);
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
        if (!doc.RootElement.TryGetProperty("result", out var res)) return null;
        if (!res.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True) return null;
        return res.Clone(); // Clone so the element survives beyond the document lifetime
    }

    /// <summary>
    /// Show the overlay on all screens. Stays open until GateTick hides it.
    ///
    /// WINDOW CREATION vs UPDATE. Overlays are CREATED (on the UI thread) only on
    /// the first ShowShutter for a reveal, or re-created if the set is empty.
    /// Every other tick only updates the EXISTING windows via SetContent — stable
    /// HWNDs, no close/recreate churn. The creation path is re-entrancy-guarded
    /// (_creatingOverlays) so back-to-back calls don't spawn a second window set.
    /// </summary>
    private static void ShowShutter(long balance)
    {
        // Marked before any window exists, so a HideShutter that runs during creation can be
        // detected afterward.
        _shown = true;
        if (_overlays.Count == 0)
        {
            // First reveal (or the set was emptied) — create now, once per reveal.
            if (!_creatingOverlays)
                _ = CreateAndShowOverlaysAsync(balance);
            return;
        }

        // Normal path: mutate existing windows in place — no recreate churn.
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            foreach (var win in _overlays)
                win.SetContent(LockedHeading, LockedSubtext, balance);
        });
    }

    /// <summary>
    /// Runs an async Task fully on the WPF Dispatcher and awaits its completion.
    /// </summary>
    private static async Task RunOnUiThreadAsync(Func<Task> action)
    {
        // InvokeAsync with a Func<Task> yields an operation whose result is the inner Task. The
        // first await receives that Task once the dispatcher runs it, and the second waits for it
        // to finish, so exceptions from the action reach the caller.
        await await System.Windows.Application.Current.Dispatcher.InvokeAsync(action);
    }

    /// <summary>
    /// Builds one window per monitor, one after another, each on the UI thread. The set and its
    /// handles are published only if the shutter is still wanted when all windows exist.
    /// </summary>
    private static async Task CreateAndShowOverlaysAsync(long balance)
    {
        // Re-entrancy guard: a second call while the first is still awaiting the
        // WebView2 environment must NOT spawn another full set of windows.
        _creatingOverlays = true;
        // Track every window THIS call creates, so if a concurrent HideShutter ran
        // while we were awaiting WebView2, exactly what we made can be closed.
        var created = new List<ShutterWindow>();
        var createdHandles = new List<nint>();
        try
        {
            var chromium = _chromium;
            // If Stop has run in the meantime, nothing is created, and the finally block still
            // clears the guard.
            if (chromium == null) return;

            var env = await chromium.GetEnvironmentAsync();
            // The list of screens is read once, so a monitor attached during this reveal is
            // covered only by a later reveal.
            var screens = Screen.AllScreens;

            foreach (var screen in screens)
            {
                var bounds = screen.Bounds;

                // Take the handle ON the UI thread — a WPF Window and its
                // WindowInteropHelper handle are dispatcher-affine.
                nint handle = nint.Zero;
                await RunOnUiThreadAsync(async () =>
                {
                    // In test shutter mode each window gets an unlock action that calls Stop,
                    // which halts both timers. Otherwise no unlock action is passed.
                    Action? unlockAction = AppConfig.TestShutterMode ? () => Stop() : null;
                    var win = new ShutterWindow(
                        bounds.Left, bounds.Top, bounds.Width, bounds.Height,
                        OpenLessons,
                        unlockAction);
                    created.Add(win);
                    win.Show();
                    // Content is set only after the WebView2 control has loaded in the shared
                    // environment.
                    await win.EnsureLoadedAsync(env);
                    win.SetContent(LockedHeading, LockedSubtext, balance);
                    // The handle is read after Show, once the native window exists.
                    handle = new WindowInteropHelper(win).Handle;
                });
                // The await has finished by this point, so the lambda has already assigned handle.
                createdHandles.Add(handle);
            }

            // HideShutter may have run while we were awaiting WebView2; close
            // exactly what THIS call created so nothing stays visible.
            if (!_shown)
            {
                // The windows close on the UI thread, since they belong to it.
                await RunOnUiThreadAsync(() =>
                {
                    foreach (var win in created) win.ForceClose();
                    return Task.CompletedTask;
                });
                return; // finally clears the guard
            }

            // Windows and handles are published together under the lock that GateTick and
            // CloseOverlays use, so neither sees one list without the other.
            lock (_overlayLock)
            {
                _overlays.Clear();
                _overlays.AddRange(created);
                _overlayHandles.Clear();
                foreach (var h in createdHandles) _overlayHandles.Add(h);
            }

            Log.Log("ScreenTimeShutter", $"Shown across {created.Count} screen(s), balance={balance}");
        }
        catch (Exception ex)
        {
            Log.Log("ScreenTimeShutter", $"CreateAndShowOverlays failed: {ex.Message}");
            // Best-effort cleanup of any partially-created windows.
            if (created.Count > 0)
            {
                // A failure during cleanup is ignored, so the original error stays the one that is
                // logged.
                try { await RunOnUiThreadAsync(() => { foreach (var win in created) win.ForceClose(); return Task.CompletedTask; }); }
                catch { /* already closed */ }
            }
        }
        finally
        {
            _creatingOverlays = false;
        }
    }

    // ── Manual preview (debug) ─────────────────────────────────────

    /// <summary>
    /// Toggle the dev shutter preview overlay. Independent of the real lock state
    /// (_active) — fetches the current balance for display, runs until toggled again.
    /// Ignored if the real lock is already active.
    /// </summary>
    public static void ToggleManualPreview()
    {
        // The preview never stacks on top of real lock overlays.
        if (_active)
        {
            Log.Log("ScreenTimeShutter", "ToggleManualPreview ignored -- real lock is active");
            return;
        }
        if (_manualShown)
        {
            HideManualPreview();
            return;
        }
        // Creation is not awaited; a second toggle while it runs takes the hide branch, because
        // _manualShown is already true.
        _ = ShowManualPreviewAsync();
    }

    private static async Task ShowManualPreviewAsync()
    {
        if (_creatingManualOverlays) return;
        _creatingManualOverlays = true;
        // This is set before any await, so a hide during creation clears it and the check below
        // closes the new windows.
        _manualShown = true;
        var created = new List<ShutterWindow>();
        try
        {
            var chromium = _chromium;
            if (chromium == null) { _manualShown = false; return; }
            // The balance is fetched before any window is made, so every screen shows the same
            // number.
            var balance = await FetchBalanceOnDemandAsync();
            var env = await chromium.GetEnvironmentAsync();
            var screens = Screen.AllScreens;
            foreach (var screen in screens)
            {
                var bounds = screen.Bounds;
                await RunOnUiThreadAsync(async () =>
                {
                    var win = new ShutterWindow(
                        bounds.Left, bounds.Top, bounds.Width, bounds.Height,
                        OpenLessonsFromPreview,
                        ToggleManualPreview); // dev preview toggle
                    created.Add(win);
                    win.Show();
                    await win.EnsureLoadedAsync(env);
                    win.SetContent("Твой баланс", "Так выглядит экран, когда учебное время заканчивается", balance);
                });
            }
            // A toggle or Stop during creation cleared the flag; the windows made by this call are
            // closed instead of kept.
            if (!_manualShown)
            {
                await RunOnUiThreadAsync(() =>
                {
                    foreach (var win in created) win.ForceClose();
                    return Task.CompletedTask;
                });
                return;
            }
            lock (_manualOverlayLock) { _manualOverlays.AddRange(created); }
            Log.Log("ScreenTimeShutter", $"Manual preview shown across {created.Count} screen(s), balance={balance}");
        }
        catch (Exception ex)
        {
            Log.Log("ScreenTimeShutter", $"ShowManualPreview failed: {ex.Message}");
            if (created.Count > 0)
            {
                try { await RunOnUiThreadAsync(() => { foreach (var win in created) win.ForceClose(); return Task.CompletedTask; }); }
                catch { /* already closed */ }
            }
            // Resetting the flag lets a later toggle try again instead of hiding windows that were
            // never shown.
            _manualShown = false;
        }
        finally
        {
            _creatingManualOverlays = false;
        }
    }

    private static void HideManualPreview()
    {
        // This also catches windows left in the list after the flag was cleared.
        if (!_manualShown && _manualOverlays.Count == 0) return;
        _manualShown = false;
        // The windows are closed synchronously on the UI thread, which belongs to them.
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            lock (_manualOverlayLock)
            {
                foreach (var win in _manualOverlays) win.ForceClose();
                _manualOverlays.Clear();
            }
        });
        Log.Log("ScreenTimeShutter", "Manual preview hidden");
    }

    /// <summary>
    /// On-demand balance fetch for the manual preview — independent of _enforceOn/_active.
    /// Uses cached creds from the last RefreshAsync.
    /// </summary>
    private static async Task<long> FetchBalanceOnDemandAsync()
    {
        var user = _cachedUser;
        var pass = _cachedPass;
        // Before the first refresh there are no credentials, so the cached value is returned
        // unchanged.
        if (user == null) return _lastBalance;
        try
        {
            var result = await CallPluginAsync("SquirrelEduBalance", "getBalance", user, pass ?? "");
            if (result is { } el && el.TryGetProperty("balance", out var bp) && bp.ValueKind == JsonValueKind.Number)
            {
                // The shared cache is updated too, so a real lock that appears later shows this
                // value.
                return _lastBalance = bp.GetInt64();
            }
        }
        catch (Exception ex)
        {
            Log.Log("ScreenTimeShutter", $"FetchBalanceOnDemand failed: {ex.Message}");
        }
        return _lastBalance;
    }

    /// <summary>
    /// Changes to each list, and to _overlayHandles, happen under its own lock object.
    /// </summary>
    private static readonly List<ShutterWindow> _overlays = new();
    private static readonly List<ShutterWindow> _manualOverlays = new();
    private static readonly object _manualOverlayLock = new();
    private static readonly object _overlayLock = new();

    // OS HWNDs of the full-screen overlay windows, captured on the UI thread when
    // the windows are created. GateTick matches the OS foreground window against
    // this set so our own overlay is never treated as a non-allowed foreground.
    // Guarded by _overlayLock; cleared whenever the overlays are closed.
    private static readonly HashSet<nint> _overlayHandles = new();

    // Plugin-supplied extra allow-list entries (process names, .exe stripped).
    private static HashSet<string> _extraAllowed = new(StringComparer.OrdinalIgnoreCase);

    // ── Dismissal snooze ──────────────────────────────────────────────────────
    // When the child clicks "Open my lessons", the shutter hides and must stay
    // hidden while they do the lesson even though balance is still 0. The gate
    // tick skips ShowShutter while DateTime.UtcNow < _snoozedUntil.
    // 10 min is long enough to finish a short lesson; short enough that if the
    // child closes the lesson without doing it, the shutter comes back.
    private static DateTime _snoozedUntil = DateTime.MinValue;
    /// <summary>
    /// For example, a click at time T keeps the gate hidden on every tick before T plus 10 minutes,
    /// even if the balance is still 0.
    /// </summary>
    private static readonly TimeSpan SnoozeDuration = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Hide the overlay AND snooze the gate so it doesn't immediately re-appear
    /// while the child completes the lesson. Passed to each ShutterWindow as its
    /// open-lessons action.
    /// </summary>
    private static void OpenLessons()
    {
        // The snooze is set before hiding, because GateTick checks it first and so cannot re-show
        // the overlay on a tick that falls between these two lines.
        _snoozedUntil = DateTime.UtcNow + SnoozeDuration;
        HideShutter();
        OpenLessonsCore();
        Log.Log("ScreenTimeShutter", $"Open lessons clicked -- snoozed until {_snoozedUntil:O}");
    }

    private static void OpenLessonsFromPreview()
    {
        // No snooze is set, since the preview does not depend on the gate.
        HideManualPreview();
        OpenLessonsCore();
        Log.Log("ScreenTimeShutter", "Open lessons clicked from manual preview");
    }

    private static void OpenLessonsCore()
    {
        // Current session token rides in the URL query so a fresh portal window
        // can finish verification on load.
        var token = AuthManager.SessionToken;
        // The token is escaped so that characters such as '&' or '=' in it cannot break the query
        // string.
        var url = string.IsNullOrEmpty(token)
            ? LessonsUrl
            : LessonsUrl + "?session=" + System.Uri.EscapeDataString(token);
        // The returned task is not awaited; if Stop has already cleared the manager, nothing
        // opens.
        _chromium?.OpenOrFocusAsync(url);
    }

    private static void HideShutter()
    {
        // Nothing shown and no overlays left — nothing to close.
        if (!_shown && _overlays.Count == 0) return;
        // The flag is cleared even when there is no Application to dispatch to, and an in-progress
        // creation then closes its own windows.
        _shown = false;
        // Invoke waits until the windows are closed before logging and returning.
        System.Windows.Application.Current?.Dispatcher.Invoke(CloseOverlays);
        Log.Log("ScreenTimeShutter", "Hidden");
    }

    /// <summary>
    /// UI-thread-only close of the full-screen overlay set. Must run on the WPF
    /// Dispatcher (called via Dispatcher.Invoke). Holds _overlayLock, as the creation
    /// path does, and also clears the captured handles so no stale handle can match a
    /// future GateTick skip-check.
    /// </summary>
    private static void CloseOverlays()
    {
        lock (_overlayLock)
        {
            foreach (var win in _overlays)
                win.ForceClose();
            _overlays.Clear();
            // Clearing the handles with the windows keeps a closed window's handle from making
            // GateTick skip a later tick.
            _overlayHandles.Clear();
        }
    }
}
