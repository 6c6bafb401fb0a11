/*
 * Builds a tray icon whose menu drives sign-in and sign-out, the CodeManager actions, the shutter
 * preview and exit, and shows balloon notifications. Every public method except Dispose hops onto
 * the App's dispatcher with BeginInvoke, so pollers and callbacks can call in from their own
 * threads without waiting. A balloon may carry a click action, which is kept in one field that the
 * next balloon replaces.
 */
namespace PrireRia.App;

/// <summary>
/// The tray icon: its menu (sign in or out, the code actions, the screen-time preview, exit) and
/// the notifications of the pollers and the updater. Callable from any thread.
/// </summary>
public sealed class TrayIconManager : IDisposable
{
    private readonly App _app;
    private readonly System.Windows.Threading.Dispatcher _ui;
    private readonly NotifyIcon _icon;
    private readonly ToolStripMenuItem _signIn = new("Sign in…");
    private readonly ToolStripMenuItem _signOut = new("Sign out") { Visible = false };
    /// <summary>
    /// Holds the click action of the latest Balloon call; plain notifications store null, so
    /// clicking their tip does nothing.
    /// </summary>
    private Action? _balloonClick;
    private LoginDialog? _login;

    public TrayIconManager(App app)
    {
        _app = app;
        _ui = app.Dispatcher;
        _signIn.Click += (_, _) => ShowLoginDialog();
        _signOut.Click += (_, _) => _app.SignOut();
        var menu = new ContextMenuStrip();
        menu.Items.AddRange(new ToolStripItem[]
        {
            _signIn, _signOut, new ToolStripSeparator(),
            CodeItem("Fetch / update code", (email, pass, cb) => CodeManager.FetchOrUpdate(email, pass, cb)),
            CodeItem("Merge from main", (email, pass, cb) => CodeManager.MergeFromMain(email, pass, cb)),
            CodeItem("Submit changes", (email, pass, cb) => CodeManager.SubmitChanges(email, pass, cb)),
            CodeItem("Open code folder", (_, _, cb) => CodeManager.OpenDirectory(cb)),
            CodeItem("Open in VS Code", (_, _, cb) => CodeManager.OpenInVSCode(cb)),
            CodeItem("Clear code", (_, _, cb) => CodeManager.ClearCode(cb)),
            new ToolStripSeparator(),
            new ToolStripMenuItem("Screen-time preview", null, (_, _) => ScreenTimeShutter.ToggleManualPreview()),
            new ToolStripSeparator(),
            new ToolStripMenuItem("Exit", null, (_, _) => _app.ExitApp()),
        });
        _icon = new NotifyIcon { Icon = SystemIcons.Application, Text = "PrireRia", ContextMenuStrip = menu, Visible = true };
        _icon.BalloonTipClicked += (_, _) => _balloonClick?.Invoke();
    }

    /// <summary>A code action: it runs with the signed-in pupil's stored credentials and reports its result.</summary>
    private ToolStripMenuItem CodeItem(string text, Action<string, string, CodeManager.Callback> action) => new(text, null, (_, _) =>
    {
        if (CredentialStore.Load() is not var (email, pass)) { ShowNotification("Sign in first"); return; }
        // The callback's message wins; without one, the menu text stands in. For example, a failed
        // Submit changes with no message shows "Failed: Submit changes".
        action(email, pass, (ok, message) => ShowNotification((ok ? "" : "Failed: ") + (message ?? text)));
    });

    /// <summary>Shows whether someone is signed in, and who.</summary>
    public void SetSignedIn(string? email) => _ui.BeginInvoke(() =>
    {
        // Exactly one of the two items is visible, and the sign-out item names the signed-in
        // account.
        _signIn.Visible = email == null;
        _signOut.Visible = email != null;
        _signOut.Text = email == null ? "Sign out" : $"Sign out ({email})";
    });

    public void ShowLoginDialog() => _ui.BeginInvoke(() =>
    {
        // A dialog that is still open is only brought to the front; a closed one is no longer
        // loaded, so a fresh dialog is made.
        if (_login is { IsLoaded: true }) { _login.Activate(); return; }
        _login = new LoginDialog(_app);
        _login.Show();
        _login.Activate();
    });

    public void NotifyIncomingCall(string groupName, string caption, string roomId) =>
        Balloon(groupName, caption, () => _ = _app.JoinCallAsync(roomId));

    public void ShowChatNotification(string groupName, string text) => Balloon(groupName, text, null);

    public void ShowNotification(string message) => Balloon("PrireRia", message, null);

    private void Balloon(string title, string text, Action? onClick) => _ui.BeginInvoke(() =>
    {
        _balloonClick = onClick;
        // Windows Vista and later ignore the timeout argument and use the system's own
        // notification timing.
        _icon.ShowBalloonTip(5000, title, text, ToolTipIcon.Info);
    });

    /// <summary>
    /// Invoke, not BeginInvoke, so the icon is hidden and released before Dispose returns; hiding
    /// it first takes it out of the tray at once.
    /// </summary>
    public void Dispose() => _ui.Invoke(() => { _icon.Visible = false; _icon.Dispose(); });
}
