/*
 * Startup builds the long-lived parts once (Chromium panel, tray, local API, updater), then signs
 * in with stored credentials or falls back to the login dialog. SignInAsync and SignOut both go
 * through StopSession, so the workers of one account are stopped before another account's start.
 * SignInAsync needs OnStartup to have run first, because it reaches _tray and _chromium through
 * the null-forgiving operator.
 */
using System.IO;
using System.Windows;
using PrireRia.App.Browser;

namespace PrireRia.App;

/// <summary>
/// The tray program: one instance; the local API, the Chromium panel and the self-updater from the
/// start; after sign-in (the stored one, or through the dialog) the chat poller, the schedule
/// watcher and the screen-time shutter, which sign-out and exit stop.
/// </summary>
public partial class App : System.Windows.Application
{
    private static readonly DailyLog Log = DailyLog.ForFile(Path.Combine(AppConfig.LogDir, "app.log"), 7);

    private ChromiumWindowManager? _chromium;
    private TrayIconManager? _tray;
    private SelfUpdater? _updater;
    private ChatPoller? _chat;
    private SlotWatcher? _slots;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // A second copy shuts down before creating any tray, panel or server.
        if (!SingleInstance.Acquire())
        {
            Shutdown();
            return;
        }
        SelfUpdater.CleanupAfterUpdate();
        _chromium = new ChromiumWindowManager();
        _tray = new TrayIconManager(this);
        ArbiterServer.Start(_chromium, _tray);
        _updater = new SelfUpdater(_tray);
        _updater.Start();

        // A failed stored sign-in is only logged, after which control falls through to the login
        // dialog, the same as when nothing is stored.
        if (CredentialStore.Load() is var (user, password))
        {
            try
            {
                await SignInAsync(user, password);
                return;
            }
            catch (Exception ex) { Log.Log("App", $"Stored sign-in failed: {ex.Message}"); }
        }
        _tray.ShowLoginDialog();
    }

    public async Task SignInAsync(string email, string password)
    {
        await AuthManager.LoginAsync(email, password);
        // Credentials are saved only after LoginAsync returns, so a login that throws leaves the
        // store unchanged.
        CredentialStore.Save(email, password);
        // Stops any poller and watcher from an earlier sign-in before replacements are created.
        StopSession();
        ArbiterServer.SetLoggedIn(email);
        _chat = new ChatPoller(_tray!, email);
        _chat.Start();
        _slots = new SlotWatcher(_chromium!, email);
        _slots.Start();
        ScreenTimeShutter.Start(email, _chromium!);
        _tray!.SetSignedIn(email);
        Log.Log("App", $"Signed in as {email}");
    }

    public void SignOut()
    {
        StopSession();
        AuthManager.Logout();
        CredentialStore.Clear();
        ArbiterServer.SetLoggedOut();
        _tray?.SetSignedIn(null);
        Log.Log("App", "Signed out");
    }

    /// <summary>An incoming call's toast was clicked: the panel joins the call's room.</summary>
    public async Task JoinCallAsync(string roomId)
    {
        try
        {
            // Falls back to "unknown" when AuthManager.Email is null; any failure fetching the
            // token, opening the panel or joining is logged, not thrown.
            var (url, token) = await ArbiterServer.FetchSelvaToTokenAsync(roomId, AuthManager.Email ?? "unknown");
            await _chromium!.OpenOrFocusAsync(null);
            await _chromium.JoinVoiceRoomAsync(url, token, roomId);
        }
        catch (Exception ex) { Log.Log("App", $"Joining call {roomId} failed: {ex.Message}"); }
    }

    public void ExitApp()
    {
        StopSession();
        _updater?.Stop();
        ArbiterServer.Stop();
        _tray?.Dispose();
        Shutdown();
    }

    private void StopSession()
    {
        // Fields are nulled after stopping, so a second call finds nothing left to stop.
        _chat?.Stop();
        _chat = null;
        _slots?.Stop();
        _slots = null;
        ScreenTimeShutter.Stop();
    }
}
