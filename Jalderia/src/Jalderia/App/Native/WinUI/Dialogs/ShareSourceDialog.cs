using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Capture;
using Windows.Graphics.Imaging;

namespace Jalderia.App.Native.WinUI.Dialogs;

/// <summary>Picks a screen or window to share, with a preview of each, and the frame rate.</summary>
public sealed class ShareSourceDialog : ContentDialog
{
    private readonly GridView _grid = new() { Width = 640, Height = 380, SelectionMode = ListViewSelectionMode.Single };
    private readonly ComboBox _fps = new() { Header = "Frame rate", Items = { "30 FPS", "60 FPS" } };
    private CaptureTarget? _selected;
    private GraphicsCaptureItem? _item;

    public ShareSourceDialog()
    {
        _fps.SelectedIndex = AppSettings.VideoFps == 60 ? 1 : 0;
        RequestedTheme = Theme.Element;
        Title = "Share a screen or window";
        Content = new StackPanel { Spacing = 8, Children = { _grid, _fps } };
        PrimaryButtonText = "Share";
        CloseButtonText = "Cancel";
        Resources["ContentDialogMaxWidth"] = 780.0;
        _grid.SelectionChanged += (_, _) => _selected = (_grid.SelectedItem as FrameworkElement)?.Tag as CaptureTarget;
        Opened += async (_, _) => await LoadAsync();
    }

    /// <summary>The chosen screen or window; creating it throws if the window has gone.</summary>
    public GraphicsCaptureItem? SelectedItem => _selected is null ? null : _item ??= ScreenSources.CreateItem(_selected);
    public string? SelectedName => _selected?.Name;
    public int SelectedFrameRate => _fps.SelectedIndex == 1 ? 60 : 30;

    private async Task LoadAsync()
    {
        foreach (var target in await Task.Run(ScreenSources.Enumerate))
        {
            var image = new Image { Width = 200, Height = 112 };
            if (target.ThumbnailBgra is { } pixels && target.ThumbWidth > 0)
            {
                var source = new SoftwareBitmapSource();
                await source.SetBitmapAsync(SoftwareBitmap.CreateCopyFromBuffer(pixels.AsBuffer(), BitmapPixelFormat.Bgra8,
                    target.ThumbWidth, target.ThumbHeight, BitmapAlphaMode.Premultiplied));
                image.Source = source;
            }
            _grid.Items.Add(new StackPanel
            {
                Width = 210, Spacing = 4, Tag = target,
                Children = { image, new TextBlock { Text = target.Name, FontSize = 12, MaxLines = 2, TextWrapping = TextWrapping.Wrap } },
            });
        }
    }
}
