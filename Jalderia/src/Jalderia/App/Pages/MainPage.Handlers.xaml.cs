/*
 * Handles four actions on the main page: creating a server invite and showing it in a dialog with
 * a copy button, leaving voice, choosing a screen or window to share, and uploading files or
 * images dropped onto the page. Leaving voice tears down page state that the handlers share,
 * namely the screen capture, local preview, video streams, tiles and timer, before the sidebar and
 * views are rebuilt. The invite, screen-enumeration and drop handlers log their failures through
 * AppLog and do not surface them. Screen picking shows an in-app grid of enumerated targets and
 * falls back to FallbackPickerAsync when enumeration gives nothing or creating the capture item
 * throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Jalderia.Core;
using Jalderia.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;

namespace Jalderia.App.Pages;

public sealed partial class MainPage : Page
{
    private async void OnInviteClick(object sender, RoutedEventArgs e)
    {
        var current = AppState.Current.CurrentServerSummary;
        // With no server selected there is nothing to invite to, so the click does nothing and
        // shows no message.
        if (current is null) return;
        try
        {
            var invite = await AppState.Current.Api.PostAsync<InviteDto>($"/api/v1/servers/{current.Id}/invites", null);
            var codeBox = new TextBox { Text = invite.Code, IsReadOnly = true, Margin = new Thickness(0, 8, 0, 0) };
            var copy = new Button { Content = "Copy code", Margin = new Thickness(0, 8, 0, 0) };
            // The button puts the invite code on the clipboard as plain text through a
            // DataPackage.
            copy.Click += (_, _) =>
            {
                var package = new DataPackage();
                package.SetText(invite.Code);
                Clipboard.SetContent(package);
            };
            var panel = new StackPanel { Spacing = 4 };
            panel.Children.Add(new TextBlock { Text = $"Invite people to {current.Name}" });
            panel.Children.Add(codeBox);
            panel.Children.Add(copy);
            // Setting XamlRoot tells the WinUI ContentDialog which window to appear in.
            var dialog = new ContentDialog { RequestedTheme = Theme.Element, Title = "Invite", Content = panel, CloseButtonText = "Done", XamlRoot = XamlRoot };
            await dialog.ShowAsync();
        }
        catch (Exception error)
        {
            AppLog.Write($"invite failed: {error}");
        }
    }

    private async void OnLeaveVoiceClick(object sender, RoutedEventArgs e)
    {
        // If the web voice view is showing, voice runs inside the WebView. The script calls
        // voiceDisconnect only if the page defines it, and script errors are ignored so
        // EndVoiceWebAsync still runs. The native teardown below is skipped on this path.
        if (VoiceWeb.Visibility == Visibility.Visible)
        {
            try { await VoiceWeb.CoreWebView2.ExecuteScriptAsync("window.voiceDisconnect && window.voiceDisconnect()"); } catch {}
            await EndVoiceWebAsync();
            return;
        }
        // The native path stops screen capture and removes the local preview before leaving the
        // session. Each remote stream is then disposed in its own try, so one failing Dispose does
        // not stop the others.
        _screenCapture?.Dispose();
        _screenCapture = null;
        _screenSource = null;
        ShareButton.Content = "Share Screen";
        RemoveVideoTile("local");
        _localPreviewImage = null;
        _localPreviewSource = null;
        await AppState.Current.LeaveVoiceAsync();
        foreach (var entry in _videoStreams)
        {
            try { entry.Stream.Dispose(); } catch { }
        }
        _videoStreams.Clear();
        _videoTimer?.Stop();
        _videoTimer = null;
        _videoHost.Children.Clear();
        _videoTiles.Clear();
        _remoteVideos.Clear();
        // The sidebar and views are rebuilt only after all video state is cleared, so they show no
        // active call.
        RebuildSidebar();
        RefreshViews();
    }

    /// <summary>
    /// Returns (null, "", 0) when the user cancels or shares with nothing selected, so callers must
    /// treat a null item as no share.
    /// </summary>
    private async Task<(Windows.Graphics.Capture.GraphicsCaptureItem? item, string name, int processId)> PickScreenShareItemAsync()
    {
        List<CaptureTarget> targets;
        try
        {
            // Enumeration runs on a background thread. If it throws, it counts as an empty list
            // and leads to the OS picker.
            targets = await Task.Run(() => ScreenSources.Enumerate());
        }
        catch (Exception error)
        {
            AppLog.Write($"screen enumeration failed: {error.Message}");
            targets = new List<CaptureTarget>();
        }
        if (targets.Count == 0)
        {
            return await FallbackPickerAsync();
        }
        var grid = new GridView { Width = 640, Height = 420, IsItemClickEnabled = false, SelectionMode = ListViewSelectionMode.Single };
        var buttonIndex = 0;
        foreach (var target in targets)
        {
            var image = new Image { Width = 200, Height = 112, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform };
            var imageSource = await ThumbnailSourceAsync(target.ThumbnailBgra, target.ThumbWidth, target.ThumbHeight);
            if (imageSource is not null) image.Source = imageSource;
            // Tag carries the CaptureTarget so the selection handler can map a panel back to it.
            // Automation ids follow enumeration order, for example CaptureTarget_0 and then
            // CaptureTarget_1.
            var panel = new StackPanel { Spacing = 4, Width = 210, Tag = target };
            AutomationProperties.SetName(panel, target.Name);
            AutomationProperties.SetAutomationId(panel, $"CaptureTarget_{buttonIndex++}");
            panel.Children.Add(image);
            panel.Children.Add(new TextBlock { Text = target.Name, FontSize = 12, MaxLines = 2, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Theme.TextSecondary) });
            grid.Items.Add(panel);
        }
        CaptureTarget? selected = null;
        var dialog = new ContentDialog
        {
            RequestedTheme = Theme.Element,
            Title = "Share a screen or window",
            Content = grid,
            PrimaryButtonText = "Share",
            CloseButtonText = "Cancel",
            XamlRoot = XamlRoot,
            Resources = { ["ContentDialogMaxWidth"] = 780.0, ["ContentDialogMinWidth"] = 700.0 },
        };
        // Clearing the selection resets selected to null, so pressing Share with nothing chosen
        // returns the empty result.
        grid.SelectionChanged += (_, _) =>
        {
            if (grid.SelectedItem is StackPanel panel && panel.Tag is CaptureTarget target)
            {
                selected = target;
            }
            else
            {
                selected = null;
            }
        };
        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary || selected is null) return (null, "", 0);
        try
        {
            return (ScreenSources.CreateItem(selected), selected.Name, selected.ProcessId);
        }
        catch (Exception error)
        {
            // If CreateItem throws for the chosen target, the OS picker is offered instead of
            // returning nothing.
            AppLog.Write($"capture item failed, falling back to OS picker: {error.Message}");
            return await FallbackPickerAsync();
        }
    }

    private async void OnRootDrop(object sender, DragEventArgs e)
    {
        try
        {
            // Storage items are checked before bitmaps. Only the first item is uploaded, and only
            // if it is a file, because the as cast turns anything else into null.
            if (e.DataView.Contains(StandardDataFormats.StorageItems))
            {
                var file = (await e.DataView.GetStorageItemsAsync()).FirstOrDefault() as StorageFile;
                if (file is not null)
                {
                    e.Handled = true;
                    await UploadAttachmentAsync(file);
                    return;
                }
            }
            if (e.DataView.Contains(StandardDataFormats.Bitmap))
            {
                var streamReference = await e.DataView.GetBitmapAsync();
                using var stream = await streamReference.OpenReadAsync();
                using var memory = new MemoryStream();
                // The bitmap is copied fully into memory, then wrapped in a new stream built from
                // the array so the upload reads from position 0. It is always sent as
                // dropped-image.png with type image/png.
                await stream.AsStreamForRead().CopyToAsync(memory);
                e.Handled = true;
                using var upload = new MemoryStream(memory.ToArray());
                await UploadAttachmentAsync(upload, "dropped-image.png", "image/png");
            }
        }
        catch (Exception error)
        {
            AppLog.Write($"root drop failed: {error.Message}");
        }
    }
}
