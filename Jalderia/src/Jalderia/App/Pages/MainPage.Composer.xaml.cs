/*
 * Drives the composer side of the main page: sending channel, DM and thread messages, holding one
 * pending attachment, mention and emoji flyouts, message and status context menus, the
 * multi-stream video grid and the voice web view. Picker choices, composer drops and pastes, and
 * window and page drops all funnel into the stream overload of UploadAttachmentAsync. That
 * overload stores the upload result in _pendingAttachment and mirrors it to the four composers,
 * and a successful channel or DM send clears it. Video tiles live in _videoTiles keyed by stream
 * key, and each add or remove re-lays out the grid. Voice initialises the WebView2 once, loads
 * voice.html on first join and posts a connect message carrying the join url and token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jalderia.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Jalderia.App.Controls;

namespace Jalderia.App.Pages;

public sealed partial class MainPage : Page
{
    // Jalderia Web-style multi-stream grid: up to 2 columns, one row per 2 tiles.
    private void AddVideoTile(string key, Image image, string label)
    {
        // MakeVideoTile also sets the image's Stretch, and the tile is built before the duplicate
        // check, so a fresh Border is added whether or not the key was already present.
        var tile = MakeVideoTile(image, label);
        // A key is unique in the list: re-adding a key drops the old entry and its tile first, so
        // the same stream never gets two list entries or two tiles.
        foreach (var old in _videoTiles.Where(t => t.Key == key)) _videoHost.Children.Remove(old.Tile);
        _videoTiles.RemoveAll(t => t.Key == key);
        _videoTiles.Add((tile, image, key));
        _videoHost.Children.Add(tile);
        // Layout runs after the Add so the new tile gets its row and column along with every
        // existing tile.
        RelayoutVideoHost();
        EnsureVideoHost();
    }

    private void RemoveVideoTile(string key)
    {
        // An unknown key returns silently, so removing a key twice or removing one never added
        // does nothing.
        var idx = _videoTiles.FindIndex(t => t.Key == key);
        if (idx < 0) return;
        var tile = _videoTiles[idx];
        _videoHost.Children.Remove(tile.Tile);
        _videoTiles.RemoveAt(idx);
        // Remaining tiles are re-placed from scratch; removing the first of three tiles leaves
        // two, laid out as one row of two 430x242 columns.
        RelayoutVideoHost();
    }

    private void RelayoutVideoHost()
    {
        // Worked example: 0 or 1 tiles give one column; 3 tiles give two columns, with tiles 0 and
        // 1 in row 0 and tile 2 in row 1, column 0.
        int count = _videoTiles.Count;
        int columns = count <= 1 ? 1 : 2;
        // Definitions are rebuilt on every call because the row and column counts can shrink after
        // a removal.
        _videoHost.ColumnDefinitions.Clear();
        _videoHost.RowDefinitions.Clear();
        for (int c = 0; c < columns; c++)
            _videoHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (int i = 0; i < count; i++)
        {
            var (tile, image, _) = _videoTiles[i];
            // Both sizes keep the same 16:9 ratio (640x360 alone, 430x242 side by side), so
            // Uniform stretch fills each tile the same way.
            image.Width = columns == 1 ? 640 : 430;
            image.Height = columns == 1 ? 360 : 242;
            int row = i / columns;
            // Rows are added on demand with Auto height, giving count divided by columns rounded
            // up; with no tiles no row is created.
            while (_videoHost.RowDefinitions.Count <= row)
                _videoHost.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetColumn(tile, i % columns);
            Grid.SetRow(tile, row);
        }
    }

    private static Border MakeVideoTile(Image image, string label)
    {
        // Uniform keeps the video's aspect inside the fixed Width and Height that
        // RelayoutVideoHost assigns.
        image.Stretch = Stretch.Uniform;
        var stack = new StackPanel { Spacing = 2 };
        stack.Children.Add(image);
        stack.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 11,
            Foreground = new SolidColorBrush(Theme.TextMuted),
        });
        return new Border
        {
            Background = new SolidColorBrush(Theme.VideoTile),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(6),
            Margin = new Thickness(6),
            Child = stack,
        };
    }

    private string DisplayNameFor(string userId)
    {
        // Only members of the current server are searched; with no server or no match, ids longer
        // than 8 characters are cut to their first 8 for display.
        var member = AppState.Current.CurrentServer?.Members.FirstOrDefault(m => m.UserId == userId);
        if (member == null)
            return userId.Length > 8 ? userId[..8] : userId;
        // A blank display name falls back to the username.
        return string.IsNullOrWhiteSpace(member.DisplayName) ? member.Username : member.DisplayName;
    }

    private void ScrollMessages()
    {
        // With no messages there is nothing to scroll to, so neither list is touched.
        if (AppState.Current.Messages.Count == 0) return;
        // Each view is checked on its own, so a list is scrolled only when its view is visible.
        if (TextChannelView.Visibility == Visibility.Visible) ScrollToBottom(TextMessageList);
        if (VoiceChannelView.Visibility == Visibility.Visible) ScrollToBottom(VoiceMessageList);
    }

    private static void ScrollToBottom(ListView list)
    {
        // Forcing layout first makes ScrollableHeight include items just added before the jump.
        list.UpdateLayout();
        var viewer = FindScrollViewer(list);
        // The final true disables animation, so the view jumps to the bottom; if no ScrollViewer
        // is found yet, nothing happens.
        viewer?.ChangeView(null, viewer.ScrollableHeight, null, true);
    }

    private static ScrollViewer? FindScrollViewer(DependencyObject root)
    {
        // Depth-first search that tests each child before its descendants and returns the first
        // ScrollViewer met in child order.
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is ScrollViewer viewer) return viewer;
            var nested = FindScrollViewer(child);
            if (nested != null) return nested;
        }
        return null;
    }

    private void SendText_Click(object sender, RoutedEventArgs e) => SendCurrent(sender as FrameworkElement);
    private void Composer_SendRequested(object? sender, EventArgs e) => SendCurrent(sender as FrameworkElement);

    private void SendCurrent(FrameworkElement? source)
    {
        var state = AppState.Current;
        // An active DM takes precedence: the DM composer is read and the channel composers are
        // left untouched.
        if (state.IsDmActive)
        {
            var dmText = DmComposer.Text;
            // A send needs non-blank text or a pending attachment; an attachment alone is enough.
            if (string.IsNullOrWhiteSpace(dmText) && _pendingAttachment is null) return;
            state.SendDmAsync(dmText, _pendingAttachment, DmComposer.Html);
            DmComposer.Clear();
            _pendingAttachment = null;
            ClearPendingAttachment();
            return;
        }

        // The channel type is compared case-insensitively; a null channel or any type other than
        // voice reads the text composer.
        var voiceMode = string.Equals(state.CurrentChannel?.Type, "voice", StringComparison.OrdinalIgnoreCase);
        var text = voiceMode ? VoiceComposer.Text : TextComposer.Text;
        var html = voiceMode ? VoiceComposer.Html : TextComposer.Html;
        if (string.IsNullOrWhiteSpace(text) && _pendingAttachment is null) return;
        // When SendMessage reports failure the composer text and the attachment are kept for
        // another try, and the notice goes to the topic line.
        if (!state.SendMessage(text, _pendingAttachment, html))
        {
            ChannelTopicText.Text = "Not connected — message not sent";
            return;
        }
        // Both channel composers are cleared, whichever one supplied the text.
        TextComposer.Clear();
        VoiceComposer.Clear();
        _pendingAttachment = null;
        ClearPendingAttachment();
    }

    private void ShowPendingAttachment()
    {
        // One shared attachment is shown in all four composers, so a file attached from one
        // composer appears in every one.
        TextComposer.SetPendingAttachment(_pendingAttachment);
        DmComposer.SetPendingAttachment(_pendingAttachment);
        VoiceComposer.SetPendingAttachment(_pendingAttachment);
        ThreadComposer.SetPendingAttachment(_pendingAttachment);
    }

    private void ClearPendingAttachment()
    {
        _pendingAttachment = null;
        TextComposer.SetPendingAttachment(null);
        DmComposer.SetPendingAttachment(null);
        VoiceComposer.SetPendingAttachment(null);
        ThreadComposer.SetPendingAttachment(null);
    }

    private void Composer_TextChanged(object? sender, EventArgs e)
    {
        var composer = sender as RichComposer;
        var text = composer?.Text ?? "";
        // Empty text sends no typing notice and skips the mention check.
        if (string.IsNullOrEmpty(text)) return;
        // Typing notices are throttled to one per two seconds; keystrokes at 0 s, 1 s and 2.5 s
        // send at 0 s and 2.5 s only.
        if (DateTime.UtcNow - _lastTyping < TimeSpan.FromSeconds(2)) return;
        _lastTyping = DateTime.UtcNow;
        if (AppState.Current.IsDmActive)
            AppState.Current.SendDmTypingAsync();
        else
            AppState.Current.SendTypingAsync();
        // Reached only on calls that pass the empty-text and two-second checks, so the mention
        // list refreshes at most that often.
        MaybeShowMentions(composer?.Editor);
    }

    private void MaybeShowMentions(RichEditBox? box)
    {
        // Mentions are offered only in server channels; in DMs or with no server any open list is
        // hidden.
        if (box is null || AppState.Current.IsDmActive || AppState.Current.CurrentServer is null)
        {
            _mentionFlyout?.Hide();
            return;
        }
        box.Document.GetText(Microsoft.UI.Text.TextGetOptions.None, out var raw);
        // Trailing carriage returns from the document text are trimmed, and the caret is clamped
        // so slicing stays within the text.
        var text = raw.TrimEnd('\r');
        var caret = Math.Clamp(box.Document.Selection.EndPosition, 0, text.Length);
        var before = text[..caret];
        // Matches an @ at the start or after whitespace, followed by letters, digits, underscore,
        // dot or hyphen up to the caret: "hi @jo" yields "jo", "a@b" fails, and a bare "@" yields
        // an empty query that matches every member.
        var match = System.Text.RegularExpressions.Regex.Match(before, @"(?:^|\s)@([A-Za-z0-9_.-]*)$");
        if (!match.Success) { _mentionFlyout?.Hide(); return; }
        var query = match.Groups[1].Value;
        // Prefix match on username or display name, ignoring case, capped at eight candidates.
        var candidates = AppState.Current.CurrentServer.Members
            .Where(m => m.Username.StartsWith(query, StringComparison.OrdinalIgnoreCase)
                     || m.DisplayName.StartsWith(query, StringComparison.OrdinalIgnoreCase))
            .Take(8).ToList();
        if (candidates.Count == 0) { _mentionFlyout?.Hide(); return; }

        var listPanel = new ListView { SelectionMode = ListViewSelectionMode.Single, MaxHeight = 220 };
        foreach (var member in candidates)
        {
            var label = string.IsNullOrWhiteSpace(member.DisplayName)
                ? "@" + member.Username : $"{member.DisplayName}  (@{member.Username})";
            var item = new ListViewItem { Content = label, Tag = member.Username };
            item.Tapped += (_, _) =>
            {
                // The range spans the @ and the query; in "hi @jo" the caret is 6 and the query is
                // "jo", so start is 3 and "@jo" becomes "@name " with the caret placed after the
                // space.
                var start = Math.Max(0, caret - query.Length - 1);
                var replacement = "@" + member.Username + " ";
                box.Document.GetRange(start, caret).SetText(Microsoft.UI.Text.TextSetOptions.None, replacement);
                var newCaret = start + replacement.Length;
                box.Document.Selection.SetRange(newCaret, newCaret);
                box.Focus(FocusState.Programmatic);
                _mentionFlyout?.Hide();
            };
            listPanel.Items.Add(item);
        }
        // The previous list is hidden before being replaced, so at most one mention flyout is
        // open.
        _mentionFlyout?.Hide();
        _mentionFlyout = new Flyout { Content = listPanel, Placement = FlyoutPlacementMode.Top };
        _mentionFlyout.ShowAt(box);
    }

    private void Composer_EmojiRequested(object? sender, EventArgs e)
    {
        var composer = sender as RichComposer;
        if (composer is null) return;
        // The chosen emoji goes into the composer that raised the request, at its insertion point.
        ShowEmojiPicker(composer.EmojiAnchor, emoji => composer.InsertText(emoji));
    }

    private void ShowEmojiPicker(FrameworkElement anchor, Action<string> onPick)
    {
        var grid = new GridView { Width = 340, Height = 250, SelectionMode = ListViewSelectionMode.None };
        var flyout = new Flyout { Content = grid, Placement = FlyoutPlacementMode.Top };
        int index = 0;
        foreach (var emoji in EmojiSet)
        {
            var button = new Button
            {
                Content = emoji,
                FontSize = 18,
                Width = 40,
                Height = 40,
                Padding = new Thickness(0),
            };
            // Ids follow EmojiSet order (Emoji_0, Emoji_1, and so on), giving UI automation a
            // stable handle on each button.
            AutomationProperties.SetAutomationId(button, $"Emoji_{index++}");
            button.Click += (_, _) => { onPick(emoji); flyout.Hide(); };
            grid.Items.Add(button);
        }
        flyout.ShowAt(anchor);
    }

    private void WireComposer(RichComposer composer)
    {
        composer.FilesDropped += async items =>
        {
            // Only the first dropped item is used, and only when it is a file.
            if (items.FirstOrDefault() is StorageFile file)
                await UploadAttachmentAsync(file);
        };
        composer.ImagePasted += async bytes =>
        {
            // Pasted bytes are always uploaded as pasted.png with image/png, and the memory stream
            // is disposed once the upload finishes.
            using var stream = new MemoryStream(bytes);
            await UploadAttachmentAsync(stream, "pasted.png", "image/png");
        };
        composer.AttachmentRemoved += (_, _) => ClearPendingAttachment();
    }

    private async void Window_FilesDropped(IReadOnlyList<string> paths)
    {
        if (paths.Count == 0) return;
        StorageFile file;
        // A folder is no file: it is reported as a failed attach.
        try { file = await StorageFile.GetFileFromPathAsync(paths[0]); }
        catch (Exception ex) { ShowAttachFailed(ex); return; }
        // Only the first path is attached; any further dropped paths are ignored.
        await UploadAttachmentAsync(file);
    }

    private void Root_DragOver(object sender, DragEventArgs e)
    {
        // Every drag is accepted as a copy; Root_Drop filters for storage items afterwards.
        e.AcceptedOperation = DataPackageOperation.Copy;
        e.DragUIOverride.Caption = "Attach";
    }

    private async void Root_Drop(object sender, DragEventArgs e)
    {
        // Drops without storage items, such as plain text, are ignored.
        if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
        var items = await e.DataView.GetStorageItemsAsync();
        if (items.FirstOrDefault() is StorageFile file)
            await UploadAttachmentAsync(file);
    }

    private async Task UploadAttachmentAsync(StorageFile file)
    {
        Stream opened;
        // A file that cannot be opened is reported as a failed attach.
        try { opened = await file.OpenStreamForReadAsync(); }
        catch (Exception ex) { ShowAttachFailed(ex); return; }
        // The using takes the opened stream, so it is closed after the upload even when the upload
        // fails.
        using var stream = opened;
        // An empty or blank content type falls back to application/octet-stream.
        var contentType = string.IsNullOrWhiteSpace(file.ContentType) ? "application/octet-stream" : file.ContentType;
        await UploadAttachmentAsync(stream, file.Name, contentType);
    }

    private async Task UploadAttachmentAsync(Stream stream, string fileName, string contentType)
    {
        try
        {
            // The result overwrites any earlier pending attachment, so only one attachment is held
            // at a time.
            _pendingAttachment = await AppState.Current.Api.UploadAsync<UploadedFile>(
                "/api/v1/media/upload", stream, fileName, contentType);
            ShowPendingAttachment();
            ChannelTopicText.Text = "Attached: " + _pendingAttachment.Filename;
        }
        catch (Exception ex)
        {
            // Any upload failure is logged and shown on the topic line, and the previous pending
            // attachment is left as it was.
            ShowAttachFailed(ex);
        }
    }

    private void ShowAttachFailed(Exception ex)
    {
        // The log gets the full exception, while the user sees only its message.
        AppLog.Write($"attach failed: {ex}");
        ChannelTopicText.Text = "Attach failed: " + ex.Message;
    }

    private async void Composer_AttachRequested(object? sender, EventArgs e)
    {
        var picker = new Windows.Storage.Pickers.FileOpenPicker();
        // A desktop WinUI picker must be tied to the window handle before it can be shown.
        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(((App)Application.Current).Window!);
        WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
        picker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.PicturesLibrary;
        // "*" lets the picker accept any file type.
        picker.FileTypeFilter.Add("*");
        var file = await picker.PickSingleFileAsync();
        if (file is not null)
            await UploadAttachmentAsync(file);
    }

    private void MessageList_RightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        // The message comes from the tapped element's DataContext; a right tap outside a message
        // item opens no menu.
        if ((e.OriginalSource as FrameworkElement)?.DataContext is not MessageVm message) return;
        var menu = new MenuFlyout();
        // Reaction quick bar + picker.
        foreach (var emoji in new[] { "👍", "❤️", "😂", "🎉", "👀" })
        {
            var item = new MenuFlyoutItem { Text = emoji, FontSize = 16 };
            item.Click += (_, _) => AppState.Current.SendReactionAsync(message, emoji);
            menu.Items.Add(item);
        }
        menu.Items.Add(new MenuFlyoutSeparator());
        var picker = new MenuFlyoutItem { Text = "Add reaction…" };
        picker.Click += (_, _) =>
        {
            var emojiPicker = new Flyout();
            var grid = new GridView { Width = 260, Height = 220, SelectionMode = ListViewSelectionMode.None };
            foreach (var emoji in EmojiSet)
            {
                var button = new Button { Content = emoji, FontSize = 18, Width = 40, Height = 40, Padding = new Thickness(0) };
                var picked = emoji;
                button.Click += (_, _) => { AppState.Current.SendReactionAsync(message, picked); emojiPicker.Hide(); };
                grid.Items.Add(button);
            }
            emojiPicker.Content = grid;
            // The full picker is anchored to the list itself, since the menu item that opened it
            // has already closed.
            emojiPicker.ShowAt((FrameworkElement)sender);
        };
        menu.Items.Add(picker);
        menu.Items.Add(new MenuFlyoutSeparator());
        var reply = new MenuFlyoutItem { Text = "Reply in thread" };
        reply.Click += (_, _) => AppState.Current.OpenThreadAsync(message);
        menu.Items.Add(reply);
        // Edit and delete appear only for the user's own messages and never in DMs.
        if (message.IsMine && !AppState.Current.IsDmActive)
        {
            menu.Items.Add(new MenuFlyoutSeparator());
            var edit = new MenuFlyoutItem { Text = "Edit message" };
            edit.Click += async (_, _) => await EditMessageAsync(message);
            menu.Items.Add(edit);
            var delete = new MenuFlyoutItem { Text = "Delete message" };
            delete.Click += async (_, _) => await AppState.Current.DeleteMessageAsync(message);
            menu.Items.Add(delete);
        }
        menu.ShowAt((FrameworkElement)sender);
    }

    private void UserBar_Tapped(object sender, TappedRoutedEventArgs e)
    {
        var menu = new MenuFlyout();
        // The colour in each tuple is discarded; only the label and status value are used.
        foreach (var (label, value, _) in new[]
        {
            ("Online", "online", Theme.Success),
            ("Away", "away", Theme.Warning),
            ("Busy / Do Not Disturb", "busy", Theme.Danger),
            ("Invisible", "hidden", Theme.TextMuted),
        })
        {
            var item = new MenuFlyoutItem { Text = label };
            // The value sent differs from the label; for example, Invisible sends "hidden".
            item.Click += async (_, _) => await AppState.Current.SetStatusAsync(value);
            menu.Items.Add(item);
        }
        menu.ShowAt((FrameworkElement)sender);
    }

    private async void AttachmentImage_Tapped(object sender, TappedRoutedEventArgs e)
    {
        // The element's Tag must hold the media id as a string; otherwise the tap is ignored.
        if (sender is not FrameworkElement { Tag: string id }) return;
        try
        {
            var bytes = await AppState.Current.Api.GetBytesAsync("/api/v1/media/" + id + "/content");
            // An empty response opens no dialog.
            if (bytes.Length == 0) return;
            var dialog = new ContentDialog
            {
                Title = "Image",
                XamlRoot = XamlRoot,
                CloseButtonText = "Close",
                Content = new Image
                {
                    Source = ImageHelp.Load(bytes),
                    MaxWidth = 780,
                    MaxHeight = 620,
                    Stretch = Stretch.Uniform,
                },
            };
            await dialog.ShowAsync();
        }
        catch (Exception ex)
        {
            // Failures are logged with the message only, and no dialog or notice is shown.
            AppLog.Write($"image view failed: {ex.Message}");
        }
    }

    private void CloseThread_Click(object sender, RoutedEventArgs e) => AppState.Current.CloseThread();
    private void SendThread_Click(object sender, RoutedEventArgs e) => SendThread();
    private void ThreadComposer_SendRequested(object? sender, EventArgs e) => SendThread();

    private void SendThread()
    {
        var text = ThreadComposer.Text;
        // Thread replies need non-blank text; the pending attachment is neither sent nor cleared
        // here.
        if (string.IsNullOrWhiteSpace(text)) return;
        AppState.Current.SendThreadReplyAsync(text, ThreadComposer.Html);
        ThreadComposer.Clear();
    }

    /// <summary>
    /// IsChecked is nullable, so only an explicit true mutes.
    /// </summary>
    private void Mute_Click(object sender, RoutedEventArgs e) =>
        AppState.Current.SetMuted(MuteButton.IsChecked == true);

    private void Deafen_Click(object sender, RoutedEventArgs e) =>
        AppState.Current.SetDeafened(DeafenButton.IsChecked == true);

    // ---------- SelvaTo voice via the shared voice.html (WebView2) ----------

    private async Task EnsureVoiceWebAsync()
    {
        // Once ready, further calls return immediately; a caller arriving during initialisation
        // awaits the same in-flight task instead of starting another.
        if (_voiceWebReady) return;
        if (_voiceWebInit != null) { await _voiceWebInit; return; }
        _voiceWebInit = VoiceWeb.EnsureCoreWebView2Async().AsTask();
        try { await _voiceWebInit; }
        finally
        {
            // Retry-friendly: allow re-init if EnsureCoreWebView2Async faulted.
            if (VoiceWeb.CoreWebView2 is null) _voiceWebInit = null;
        }
        // Settings, host mapping and the message handler are applied once, after initialisation
        // succeeds and before the ready flag is set.
        VoiceWeb.CoreWebView2.Settings.AreDevToolsEnabled = false;
        VoiceWeb.CoreWebView2.SetVirtualHostNameToFolderMapping(
            "jalderia.voice", "Web", Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Allow);
        VoiceWeb.CoreWebView2.WebMessageReceived += VoiceWeb_WebMessageReceived;
        _voiceWebReady = true;
    }

    private async Task JoinVoiceWebAsync(Channel channel)
    {
        // The server join call runs first, so a failed request propagates before any voice state
        // or the web view changes.
        var join = await AppState.Current.Api.PostAsync<JoinVoiceResponse>(
            "/api/v1/channels/" + channel.Id + "/join-voice", null);
        _voiceWebJoin = join;
        _voiceWebChannel = channel;
        // A new join always reopens the voice chat panel.
        _voiceChatHidden = false;
        ApplyVoiceChatVisibility();
        await EnsureVoiceWebAsync();
        // The voice page is loaded on the first join. The connect message is sent after the page
        // loads (its "ready" message) rather than here.
        if (!_voiceWebReady || VoiceWeb.CoreWebView2.Source != "https://jalderia.voice/voice.html")
        {
            VoiceWeb.CoreWebView2.Navigate("https://jalderia.voice/voice.html");
            VoiceWeb.Visibility = Visibility.Visible;
            return;
        }
        VoiceWeb.Visibility = Visibility.Visible;
        // With the page already loaded there is no ready message to wait for, so connect is sent
        // straight away.
        await SendVoiceConnectAsync();
    }

    private async Task SendVoiceConnectAsync()
    {
        // Without a stored join response there is no url or token to send, so nothing is posted.
        if (_voiceWebJoin is null) return;
        await EnsureVoiceWebAsync();
        var payload = System.Text.Json.JsonSerializer.Serialize(new
        {
            type = "connect", url = _voiceWebJoin.SelvatoUrl, token = _voiceWebJoin.Token,
        });
        // The page receives the SelvaTo url and token as a JSON message of type "connect".
        VoiceWeb.CoreWebView2.PostWebMessageAsJson(payload);
    }
}
