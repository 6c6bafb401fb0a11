using System.IO;
using System.Text.Json;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace PrireRia.App.Browser;

/// <summary>
/// The Chromium (WebView2) panel: one window placed in a corner of the primary screen, showing the
/// course page. The schedule sizes and places it; the voice room of the game runs in its page. Its
/// WebView2 environment is shared with the shutter overlays. Callable from any thread: the work
/// runs on the WPF dispatcher.
/// </summary>
public sealed class ChromiumWindowManager
{
    private const string IdlePosition = "top-right";
    private const int IdleWidth = 320, IdleHeight = 240;
    private static readonly DailyLog Log = DailyLog.ForFile(Path.Combine(AppConfig.LogDir, "chromium.log"), 7);

    private readonly System.Windows.Threading.Dispatcher _ui = System.Windows.Application.Current.Dispatcher;
    private Task<CoreWebView2Environment>? _environment;
    private Window? _window;
    private WebView2? _web;
    private Task? _webReady;
    private string? _url;
    private (string Position, int Width, int Height, bool Closable, bool Minimizable, bool Resizable) _panel =
        (IdlePosition, IdleWidth, IdleHeight, true, true, true);

    public bool IsVisible => _ui.Invoke(() => _window?.IsVisible == true);

    public Task<CoreWebView2Environment> GetEnvironmentAsync() => _ui.Invoke(() => _environment ??=
        CoreWebView2Environment.CreateAsync(null, Path.Combine(AppConfig.ConfigDir, "WebView2")));

    public void NavigateTo(string url) => _ui.Invoke(() =>
    {
        _url = url;
        if (_web?.CoreWebView2 is { } core) core.Navigate(url);
    });

    public void ApplyPanel(string position, int width, int height, bool closable, bool minimizable, bool resizable) => _ui.Invoke(() =>
    {
        _panel = (position, width, height, closable, minimizable, resizable);
        if (_window != null) Place(_window);
    });

    public void ResetPanel() => ApplyPanel(IdlePosition, IdleWidth, IdleHeight, true, true, true);

    public void HideWindow() => _ui.Invoke(() => _window?.Hide());

    /// <summary>Shows the panel in front, on <paramref name="url"/> when given, else on the current page.</summary>
    public async Task OpenOrFocusAsync(string? url)
    {
        await EnsureWebAsync();
        await _ui.InvokeAsync(() =>
        {
            if (url != null) { _url = url; _web!.CoreWebView2.Navigate(url); }
            _window!.Show();
            if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
            _window.Activate();
        });
    }

    /// <summary>Joins the page to a SelvaTo room: the page gets {"type":"voice.join", url, token, room}.</summary>
    public async Task JoinVoiceRoomAsync(string url, string token, string room)
    {
        await EnsureWebAsync();
        await PostAsync(new { type = "voice.join", url, token, room });
        Log.Log("Chromium", $"voice join '{room}'");
    }

    public async Task LeaveVoiceRoomAsync(string room)
    {
        await EnsureWebAsync();
        await PostAsync(new { type = "voice.leave", room });
        Log.Log("Chromium", $"voice leave '{room}'");
    }

    private Task PostAsync(object message) =>
        _ui.InvokeAsync(() => _web!.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(message))).Task;

    private Task EnsureWebAsync() => _ui.Invoke(() => _webReady ??= CreateAsync());

    private async Task CreateAsync()
    {
        _web = new WebView2();
        _window = new Window { Title = "PrireRia", Content = _web, Topmost = true, ShowInTaskbar = true, ShowActivated = false, WindowStartupLocation = WindowStartupLocation.Manual };
        // Closing only hides the panel, and a panel the schedule made unclosable stays.
        _window.Closing += (_, e) =>
        {
            e.Cancel = true;
            if (_panel.Closable) _window.Hide();
        };
        Place(_window);
        // WPF's WebView2 starts only once its window is on screen, so the panel is shown first,
        // without taking the focus (OpenOrFocusAsync activates it).
        _window.Show();
        await _web.EnsureCoreWebView2Async(await GetEnvironmentAsync());
        if (_url == null) return;
        // The first page is waited for, so a voice message posted next reaches it.
        var loaded = new TaskCompletionSource();
        _web.CoreWebView2.NavigationCompleted += (_, _) => loaded.TrySetResult();
        _web.CoreWebView2.Navigate(_url);
        await loaded.Task;
    }

    private void Place(Window w)
    {
        var (position, width, height, _, minimizable, resizable) = _panel;
        var area = SystemParameters.WorkArea;
        w.Width = width;
        w.Height = height;
        w.ResizeMode = resizable ? ResizeMode.CanResize : minimizable ? ResizeMode.CanMinimize : ResizeMode.NoResize;
        w.Left = position.EndsWith("left", StringComparison.OrdinalIgnoreCase) ? area.Left
            : position == "center" ? area.Left + (area.Width - width) / 2 : area.Right - width;
        w.Top = position.StartsWith("bottom", StringComparison.OrdinalIgnoreCase) ? area.Bottom - height
            : position == "center" ? area.Top + (area.Height - height) / 2 : area.Top;
    }
}
