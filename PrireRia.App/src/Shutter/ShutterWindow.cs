using System.IO;
using System.Text.Json;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace PrireRia.App.Shutter;

/// <summary>
/// A borderless, topmost overlay covering one screen, showing the shutter page (shutter.html) in
/// WebView2: heading, subtext, balance, the open-lessons button and, when given, an unlock button.
/// Only ForceClose closes it.
/// </summary>
public sealed class ShutterWindow : Window
{
    private readonly WebView2 _web = new();
    private readonly Action _onOpenLessons;
    private readonly Action? _onUnlock;
    private bool _closing;

    /// <summary>The bounds are the screen's, in physical pixels.</summary>
    public ShutterWindow(int left, int top, int width, int height, Action onOpenLessons, Action? onUnlock)
    {
        _onOpenLessons = onOpenLessons;
        _onUnlock = onUnlock;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Topmost = true;
        ShowInTaskbar = false;
        Left = left; Top = top; Width = width; Height = height;
        Content = _web;
        // WPF places windows in device-independent units: once the window knows its screen's
        // scale, the pixel bounds are converted.
        SourceInitialized += (_, _) =>
        {
            var m = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice;
            if (m is not { } t) return;
            Left = left * t.M11; Top = top * t.M22; Width = width * t.M11; Height = height * t.M22;
        };
        Closing += (_, e) => e.Cancel = !_closing;
    }

    public async Task EnsureLoadedAsync(CoreWebView2Environment env)
    {
        await _web.EnsureCoreWebView2Async(env);
        var core = _web.CoreWebView2;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.WebMessageReceived += (_, e) =>
        {
            var what = e.TryGetWebMessageAsString();
            if (what == "openLessons") _onOpenLessons();
            else if (what == "unlock") _onUnlock?.Invoke();
        };
        var loaded = new TaskCompletionSource();
        core.NavigationCompleted += (_, _) => loaded.TrySetResult();
        using (var page = typeof(ShutterWindow).Assembly.GetManifestResourceStream("PrireRia.App.Shutter.shutter.html")!)
        using (var reader = new StreamReader(page))
            core.NavigateToString(await reader.ReadToEndAsync());
        await loaded.Task;
        if (_onUnlock != null) await core.ExecuteScriptAsync("showUnlock()");
    }

    public void SetContent(string heading, string subtext, long balance)
    {
        _ = _web.CoreWebView2?.ExecuteScriptAsync(
            $"setContent({JsonSerializer.Serialize(heading)}, {JsonSerializer.Serialize(subtext)}, {balance})");
    }

    public void ForceClose()
    {
        _closing = true;
        Close();
    }
}
