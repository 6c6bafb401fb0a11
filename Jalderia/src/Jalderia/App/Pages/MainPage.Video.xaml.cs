/*
 * Displays remote participants' video and the local screen share, and also handles the invite,
 * search, voice-panel, camera and logout actions and some colour and text helpers. Track events
 * are queued to the UI dispatcher, where they add or remove Image tiles keyed "identity|name" and
 * entries in _remoteVideos and _videoStreams. One shared dispatcher timer calls PumpVideos, which
 * reads each stream, converts the frame and builds the bitmap on a background task, then applies
 * it through the tile's SoftwareBitmapSource. Screen sharing is a toggle: it picks a target,
 * publishes a source, and sends each captured frame both to that source and to a throttled local
 * preview. The search box waits for a pause in typing, queries the server and lists messages that
 * open their channel.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using SelvaTo.Proto;
using Windows.Foundation;
using Windows.Graphics.Capture;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Windows.UI;
using Jalderia.Core;

namespace Jalderia.App.Pages;

public sealed partial class MainPage : Page
{
    /// <summary>
    /// Track events can arrive off the UI thread, so the list and tile changes are queued to the
    /// dispatcher and run on the UI thread.
    /// </summary>
    private void OnVideoTrackSubscribed(SelvaTo.Rtc.RemoteVideoTrack track, string identity, string name)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            // The same track object arriving twice is ignored, so a repeated event adds no second
            // tile or stream.
            if (_remoteVideos.Any(v => v.Track == track)) return;
            var image = new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform };
            _remoteVideos.Add(new RemoteVideoTile
            {
                Track = track,
                Image = image,
                Label = $"{DisplayNameFor(identity)} · " + (name ?? "video"),
                Identity = identity,
                Name = name ?? "video",
            });
            var key = VideoKeyName(name);
            // OnVideoTrackUnsubscribed rebuilds this key and OnParticipantLeft matches its prefix
            // to find the tile and its pump entry; e.g. identity "u1" with a null name gives
            // "u1|video".
            var tileKey = identity + "|" + key;
            AddVideoTile(tileKey, image, $"{DisplayNameFor(identity)} · " + key);
            try
            {
                // Frames are not read here; PumpVideos polls this stream on each timer tick.
                var stream = new SelvaTo.Rtc.VideoStream(track, SelvaTo.Proto.VideoBufferType.Bgra, 0);
                var source = new SoftwareBitmapSource();
                // The image keeps this one source for its lifetime, and PumpVideos pushes each new
                // bitmap into it.
                image.Source = source;
                _videoStreams.Add(new VideoPumpEntry { Stream = stream, Image = image, Key = tileKey, Source = source });
                // StartVideoTimer returns early if a timer already exists, so each new track can
                // call it.
                StartVideoTimer();
            }
            catch (Exception ex) { AppLog.Write("video stream failed: " + ex.Message); }
        });
    }

    /// <summary>
    /// Null, empty and whitespace names all give "video", so subscribe and unsubscribe build the
    /// same key.
    /// </summary>
    private static string VideoKeyName(string? name)
        => string.IsNullOrWhiteSpace(name) ? "video" : name;

    private void OnVideoTrackUnsubscribed(string identity, string name)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            var videoName = VideoKeyName(name);
            var key = identity + "|" + videoName;
            // Matches on identity and normalised name rather than on the track, because this event
            // carries no track.
            _remoteVideos.RemoveAll(v => v.Identity == identity && VideoKeyName(v.Name) == videoName);
            var entry = _videoStreams.FirstOrDefault(v => v.Key == key);
            if (entry != null)
            {
                _videoStreams.Remove(entry);
                // Dispose errors are swallowed so the tile is still removed.
                try { entry.Stream.Dispose(); } catch { }
            }
            // The timer is left running even if this was the last stream; PumpVideos returns at
            // once while the list is empty.
            RemoveVideoTile(key);
        });
    }

    private void OnParticipantLeft(string identity)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            _remoteVideos.RemoveAll(v => v.Identity == identity);
            // The "|" suffix stops identity "u1" from matching "u12|video". ToList copies the
            // matches so entries can be removed from _videoStreams inside the loop.
            foreach (var entry in _videoStreams.Where(e => e.Key.StartsWith(identity + "|", StringComparison.Ordinal)).ToList())
            {
                _videoStreams.Remove(entry);
                try { entry.Stream.Dispose(); } catch { }
                RemoveVideoTile(entry.Key);
            }
            // Nulling the timer lets StartVideoTimer create a new one for the next subscription.
            if (_videoStreams.Count == 0) { _videoTimer?.Stop(); _videoTimer = null; }
        });
    }

    /// <summary>
    /// Called from the capture Frame handler for every frame, so it throttles and converts before
    /// it touches the UI.
    /// </summary>
    private void UpdateLocalPreview(byte[] rgba, int width, int height)
    {
        var now = DateTime.UtcNow;
        // Frames that arrive within 100 ms of the last accepted one are dropped, which caps the
        // preview at about 10 fps.
        if (now - _lastPreviewTick < TimeSpan.FromMilliseconds(100)) return;
        _lastPreviewTick = now;
        var bgra = new byte[rgba.Length];
        // Swaps red and blue in each 4-byte pixel and forces alpha to 255; e.g. RGBA (10,20,30,x)
        // becomes BGRA (30,20,10,255). A trailing partial pixel fails i + 3 < Length and stays
        // zero.
        for (int i = 0; i + 3 < rgba.Length; i += 4)
        {
            bgra[i + 0] = rgba[i + 2];
            bgra[i + 1] = rgba[i + 1];
            bgra[i + 2] = rgba[i + 0];
            // With full opacity, the Premultiplied mode below shows the same colours as straight
            // alpha.
            bgra[i + 3] = 255;
        }
        DispatcherQueue.TryEnqueue(() =>
        {
            // Stopping the share nulls this source, so frames queued after the stop are dropped
            // here.
            if (_localPreviewSource == null) return;
            var buffer = bgra.AsBuffer();
            var bitmap = Windows.Graphics.Imaging.SoftwareBitmap.CreateCopyFromBuffer(
                buffer, Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                width, height, Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);
            // This call is not awaited, so the next preview frame can start before this one has
            // finished.
            _ = _localPreviewSource.SetBitmapAsync(bitmap);
        });
    }
    /// <summary>
    /// Works as a toggle: if a capture is running, the click stops sharing; otherwise it picks a
    /// target and starts sharing.
    /// </summary>
    private async void Share_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_screenCapture != null)
            {
                _screenCapture.Dispose();
                _screenCapture = null;
                _screenSource = null;
                // This removes the "local" tile added on start. The preview fields are then nulled
                // so preview work that is already queued returns early.
                RemoveVideoTile("local");
                _localPreviewImage = null;
                _localPreviewSource = null;
                await AppState.Current.StopScreenShareAsync();
                ShareButton.Content = "Share Screen";
                ChannelTopicText.Text = "";
                RefreshViews();
                return;
            }

            var (item, targetName, _) = await PickCaptureTargetAsync();
            // If the picker is cancelled, nothing is published and no state changes.
            if (item == null) return;

            // The published video size is the capture item's size at the moment sharing starts.
            _screenSource = await AppState.Current.PublishScreenVideoAsync(item.Size.Width, item.Size.Height);
            // The Frame lambda captures this local copy, so it keeps the same source even after
            // _screenSource is nulled.
            var source = _screenSource;
            _localPreviewImage = new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform };
            _localPreviewSource = new SoftwareBitmapSource();
            _localPreviewImage.Source = _localPreviewSource;
            AddVideoTile("local", _localPreviewImage, "You · screen");
            // The capture rate comes from the app settings, clamped to 1–60. The frame rate the
            // picker returns is not a process id, so the share's audio is system loopback.
            var desiredFps = Math.Clamp(AppSettings.VideoFps, 1, 60);
            _screenCapture = new ScreenCapture(item, desiredFps);
            // A failing CaptureFrame is ignored, so the local preview still updates for that
            // frame.
            _screenCapture.Frame += (rgba, w, h) =>
            {
                try { source.CaptureFrame(new SelvaTo.Rtc.VideoFrame(w, h, SelvaTo.Proto.VideoBufferType.Rgba, rgba), 0, SelvaTo.Proto.VideoRotation._0); } catch { }
                UpdateLocalPreview(rgba, w, h);
            };
            AppLog.Write($"share start preview=True fps={desiredFps} codec={AppSettings.VideoCodec}");
            ShareButton.Content = "Stop Share";
            ChannelTopicText.Text = $"Sharing {targetName} · {desiredFps}fps {AppSettings.VideoCodec.ToUpperInvariant()}";
            RefreshViews();
        }
        catch (Exception ex)
        {
            // Failures while stopping or starting end up here. Fields assigned before the failure
            // are left as they are, and the error is shown in the topic line.
            AppLog.Write($"screen share failed: {ex}");
            ChannelTopicText.Text = "Screen share failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Returns (null, null, 0) for a non-primary result or when nothing is selected. If the native
    /// dialog throws, the file-dialog fallback is used instead.
    /// </summary>
    private async Task<(GraphicsCaptureItem? Item, string? Name, int FrameRate)> PickCaptureTargetAsync()
    {
        try
        {
            var dialog = new Native.WinUI.Dialogs.ShareSourceDialog();
            dialog.XamlRoot = XamlRoot;
            var result = await dialog.ShowAsync();
            if (result != ContentDialogResult.Primary || dialog.SelectedItem == null) return (null, null, 0);
            return (dialog.SelectedItem, dialog.SelectedName, dialog.SelectedFrameRate);
        }
        catch (Exception ex)
        {
            AppLog.Write("share picker failed, falling back: " + ex.Message);
            return await FallbackPickerAsync();
        }
    }

    /// <summary>
    /// Wraps raw BGRA bytes in an image source, and returns null instead of throwing when anything
    /// fails.
    /// </summary>
    private static async Task<Microsoft.UI.Xaml.Media.ImageSource?> ThumbnailSourceAsync(byte[] bytes, int width, int height)
    {
        try
        {
            var src = new SoftwareBitmapSource();
            var bitmap = new SoftwareBitmap(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, width, height);
            bitmap.CopyFromBuffer(bytes.AsBuffer());
            await src.SetBitmapAsync(bitmap);
            return src;
        }
        catch { return null; }
    }

    /// <summary>
    /// Uses a save dialog as a picker, with the target encoded in the chosen path. A name ending
    /// ".window" is read as a hex window handle, and any other name picks a screen by the first run
    /// of digits in it.
    /// </summary>
    private async Task<(GraphicsCaptureItem? Item, string? Name, int FrameRate)> FallbackPickerAsync()
    {
        using var picker = new System.Windows.Forms.SaveFileDialog
        {
            Title = "Choose screen share",
            FileName = "screen_share",
            Filter = "Screen or window (*.screen;*.window)|*.screen;*.window|All files (*.*)|*.*",
            OverwritePrompt = false,
        };
        if (picker.ShowDialog() != System.Windows.Forms.DialogResult.OK) return (null, null, 0);
        var selection = picker.FileName ?? "screen";
        var targetName = Path.GetFileNameWithoutExtension(selection);
        // The parent folder's name is read as the frame rate; e.g. "…\30\0x1A2B.window" gives rate
        // 30 and handle 0x1A2B. A non-numeric folder name leaves the rate at 0.
        var framePart = Path.GetFileName(Path.GetDirectoryName(selection) ?? picker.FileName ?? "");
        int.TryParse(framePart, out var requestedFrameRate);
        GraphicsCaptureItem? item;
        if (selection.EndsWith(".window", StringComparison.OrdinalIgnoreCase))
        {
            // e.g. "0x1A2B" becomes "1A2B" and is parsed as hex; a name that is not hex makes
            // Parse throw out of this method.
            var hwnd = IntPtr.Parse(targetName.Replace("0x", "", StringComparison.OrdinalIgnoreCase), System.Globalization.NumberStyles.HexNumber);
            item = ShareSources.ItemsFor(ShareSourceKind.Window).FirstOrDefault(i => i.Id == hwnd);
        }
        else
        {
            var index = Regex.Match(targetName, @"\d+").Value;
            // e.g. "screen2" gives index 2, and a name with no digits gives index 0; an index past
            // the end leaves item null.
            item = ShareSources.ItemsFor(ShareSourceKind.Screen).ElementAtOrDefault(int.TryParse(index, out var n) ? n : 0);
        }
        return (item, targetName, requestedFrameRate);
    }

    /// <summary>
    /// Only one timer is shared by all streams; a call while it exists does nothing.
    /// </summary>
    private void StartVideoTimer()
    {
        if (_videoTimer != null) return;
        _videoTimer = DispatcherQueue.CreateTimer();
        // The 10 ms tick only polls; the 66 ms check per stream in PumpVideos limits each stream
        // to about 15 rendered frames a second.
        _videoTimer.Interval = TimeSpan.FromMilliseconds(10);
        _videoTimer.Tick += (_, _) => PumpVideos();
        _videoTimer.Start();
    }

    private void PumpVideos()
    {
        if (_videoStreams.Count == 0) return;
        var now = DateTime.UtcNow;
        // A single event value is reused and passed by ref to each stream's TryRead.
        SelvaTo.Rtc.VideoFrameEvent frameEvent = default;
        foreach (var entry in _videoStreams.ToList())
        {
            // A stream is skipped while its last bitmap is still being applied or if it rendered
            // under 66 ms ago; e.g. after a render at t=0, the ticks at 10–60 ms skip it and the
            // tick at 70 ms reads it.
            if (entry.Rendering || now - entry.LastRender < TimeSpan.FromMilliseconds(66)) continue;
            try
            {
                if (!entry.Stream.TryRead(ref frameEvent)) continue;
            }
            catch (Exception ex)
            {
                AppLog.Write("video read failed: " + ex.Message);
                continue;
            }
            // LastRender is set before the size check, so a frame that is then dropped still
            // counts toward the 66 ms gap.
            entry.LastRender = now;
            var frame = frameEvent.Frame;
            var width = frame.Width;
            var height = frame.Height;
            var pixels = FrameConverter.ToBgra(frame, width, height);
            if (pixels == null || width <= 0 || height <= 0) continue;
            // The flag is set before the task starts and cleared in its finally, so each stream
            // has at most one bitmap in flight.
            entry.Rendering = true;
            var source = entry.Source;
            // The bitmap is built off the UI thread, and only SetBitmapAsync is sent back through
            // the source's dispatcher.
            _ = Task.Run(async () =>
            {
                try
                {
                    var bitmap = SoftwareBitmap.CreateCopyFromBuffer(pixels.AsBuffer(), BitmapPixelFormat.Bgra8, width, height, BitmapAlphaMode.Premultiplied);
                    var done = new TaskCompletionSource();
                    // If queuing fails, the completion is set at once so the finally still clears
                    // Rendering. Otherwise it is set after SetBitmapAsync finishes, even if that
                    // throws.
                    if (!source.DispatcherQueue.TryEnqueue(async () =>
                    {
                        try { await source.SetBitmapAsync(bitmap); } catch { }
                        done.TrySetResult();
                    }))
                        done.TrySetResult();
                    await done.Task;
                }
                catch { }
                finally { entry.Rendering = false; }
            });
        }
    }

    /// <summary>
    /// Does nothing when there is no current server.
    /// </summary>
    private async void Invite_Click(object sender, RoutedEventArgs e)
    {
        var server = AppState.Current.CurrentServerSummary;
        if (server == null) return;
        var dialog = new Native.WinUI.Dialogs.PasswordPromptDialog
        {
            XamlRoot = XamlRoot, Title = "Create invite", Subtitle = "Share this server",
            Description = "Generates an invite link that anyone can use to join this server.",
            OptionLabel = "Set expiry", OptionHint = "When on, pick how long the invite stays valid.", OptionVariant = "expiry", OptionChecked = true,
            ActionLabel = "Create invite",
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        try
        {
            // An expiry is sent only while the option is checked; otherwise null is passed.
            var invite = await AppState.Current.CreateInviteAsync(dialog.OptionChecked ? dialog.SelectedExpiryIso : null);
            ChannelTopicText.Text = $"Invite: {invite.Link}";
            // A clipboard failure is ignored, and the link stays visible in the topic text.
            try { Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(new Windows.ApplicationModel.DataTransfer.DataPackage { RequestedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy }.Tap(p => p.SetText(invite.Link))); } catch { }
        }
        catch (Exception ex) { ChannelTopicText.Text = "Invite failed: " + ex.Message; }
    }

    private void Search_Click(object sender, RoutedEventArgs e)
        => OpenSearch();

    /// <summary>
    /// Opening and closing both clear the box, the results and the status, so each search starts
    /// empty.
    /// </summary>
    private void OpenSearch()
    {
        SearchOverlay.Visibility = Visibility.Visible;
        SearchBox.Text = "";
        SearchResults.Items.Clear();
        SearchStatus.Text = "";
        SearchBox.Focus(FocusState.Programmatic);
    }

    private void CloseSearch()
    {
        SearchOverlay.Visibility = Visibility.Collapsed;
        SearchBox.Text = "";
        SearchResults.Items.Clear();
        SearchStatus.Text = "";
    }

    private void CloseSearch_Click(object sender, RoutedEventArgs e)
        => CloseSearch();

    /// <summary>
    /// Escape closes the overlay. Enter opens the first result only when there is at least one.
    /// </summary>
    private void SearchBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Escape)
        {
            e.Handled = true;
            CloseSearch();
        }
        else if (e.Key == Windows.System.VirtualKey.Enter && SearchResults.Items.Count > 0)
        {
            e.Handled = true;
            if (SearchResults.Items[0] is ListViewItem item && item.Tag is Message message)
                _ = OpenSearchResultAsync(message);
        }
    }

    /// <summary>
    /// Each keystroke cancels the previous search's token. The 250 ms delay then works as a
    /// debounce, so only input that pauses that long reaches the API.
    /// </summary>
    private async void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        _searchCts?.Cancel();
        _searchCts = new CancellationTokenSource();
        var cts = _searchCts;
        var query = SearchBox.Text.Trim();
        // Queries shorter than two characters after trimming clear the results without calling the
        // API.
        if (query.Length < 2)
        {
            SearchResults.Items.Clear();
            SearchStatus.Text = "";
            return;
        }
        var server = AppState.Current.CurrentServerSummary;
        if (server == null) return;
        try
        {
            await Task.Delay(250, cts.Token);
            // The request gets the default token, so it is not cancelled; cancellation is checked
            // once it returns.
            var messages = await AppState.Current.Api.GetAsync<List<Message>>($"/api/v1/servers/{server.Id}/search?q={Uri.EscapeDataString(query)}", default);
            // If a newer keystroke came in during the request, this result is discarded.
            if (cts.IsCancellationRequested) return;
            SearchResults.Items.Clear();
            SearchStatus.Text = messages.Count == 0 ? "No results" : $"{messages.Count} result{(messages.Count == 1 ? "" : "s")}";
            foreach (var message in messages)
            {
                var channelName = AppState.Current.Channels.FirstOrDefault(c => c.Id == message.ChannelId)?.Name ?? "channel";
                var author = string.IsNullOrWhiteSpace(message.Author.DisplayName) ? message.Author.Username : message.Author.DisplayName;
                // A timestamp that can't be parsed leaves the stamp empty.
                var stamp = DateTimeOffset.TryParse(message.CreatedAt, out var parsed) ? parsed.ToLocalTime().ToString("dd MMM HH:mm") : "";
                var panel = new StackPanel { Spacing = 2 };
                panel.Children.Add(new TextBlock { Text = $"#{channelName} · {author} · {stamp}", FontSize = 11, Foreground = new SolidColorBrush(Theme.TextMuted) });
                panel.Children.Add(new TextBlock { Text = MessageVm.HtmlToText(message.Content), FontSize = 13, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Theme.TextSecondary) });
                SearchResults.Items.Add(new ListViewItem { Content = panel, Tag = message });
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { AppLog.Write("search failed: " + ex.Message); SearchStatus.Text = "Search failed"; }
    }

    private async void SearchResults_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is ListViewItem item && item.Tag is Message message)
            await OpenSearchResultAsync(message);
    }

    /// <summary>
    /// Search closes before the channel lookup is checked, so a result whose channel isn't loaded
    /// just closes the overlay. Voice channels only set the title and are not selected.
    /// </summary>
    private async Task OpenSearchResultAsync(Message message)
    {
        var channel = AppState.Current.Channels.FirstOrDefault(c => c.Id == message.ChannelId);
        CloseSearch();
        if (channel == null) return;
        if (IsVoice(channel))
        {
            ChannelTitleText.Text = channel.Name;
            return;
        }
        await SelectChannelAsync(channel);
    }

    // ── Voice WebView2: fullscreen + chat panel hide ────────────────────────
    // Chat visibility lives in code-behind (column width -> 0).

    private void SetVoiceChatHidden(bool hidden)
    {
        _voiceChatHidden = hidden;
        ApplyVoiceChatVisibility();
    }

    /// <summary>
    /// The chat column is shown only when it is neither hidden nor fullscreen. Fullscreen hides it
    /// without changing _voiceChatHidden.
    /// </summary>
    private void ApplyVoiceChatVisibility()
    {
        var show = !_voiceChatHidden && !_voiceFullscreen;
        VoiceChatColumn.Width = new GridLength(show ? 280 : 0);
        VoiceChatPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Leaves fullscreen first, then resets the hidden flag to false and clears the web join and
    /// channel before the sidebar is rebuilt.
    /// </summary>
    private async Task EndVoiceWebAsync()
    {
        if (_voiceFullscreen) await SetVoiceFullscreenAsync(false);
        VoiceWeb.Visibility = Visibility.Collapsed;
        _voiceChatHidden = false;
        ApplyVoiceChatVisibility();
        _voiceWebJoin = null;
        _voiceWebChannel = null;
        RebuildSidebar();
        RefreshViews();
    }

    /// <summary>
    /// The finally tears down the voice web view even if leaving the call throws.
    /// </summary>
    private async void LeaveVoice_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (AppState.Current.Voice.IsConnected)
                await AppState.Current.LeaveVoiceAsync();
        }
        finally
        {
            await EndVoiceWebAsync();
        }
    }

    /// <summary>
    /// The button shows "Starting…" while the camera starts, and goes back to "Camera" on any
    /// failure.
    /// </summary>
    private async void Camera_Click(object sender, RoutedEventArgs e)
    {
        var voice = AppState.Current.Voice;
        try
        {
            if (voice.IsCameraOn)
            {
                await voice.StopCameraAsync();
                CameraButton.Content = "Camera";
            }
            else
            {
                CameraButton.Content = "Starting…";
                await voice.StartCameraAsync();
                CameraButton.Content = "Camera On";
            }
        }
        catch (Exception ex)
        {
            CameraButton.Content = "Camera";
            ChannelTopicText.Text = "Camera failed: " + ex.Message;
            AppLog.Write($"camera failed: {ex}");
        }
    }

    /// <summary>
    /// Navigation waits for logout to finish; if Frame is null, there is no navigation.
    /// </summary>
    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        await AppState.Current.LogoutAsync();
        Frame?.Navigate(typeof(LoginPage));
    }

    // Opens the native user-settings dialog.
    private async void UserSettings_Click(object sender, RoutedEventArgs e)
    {
        // Errors are logged here because an async void handler has no caller to pass them to.
        try
        {
            OpenUserSettings();
        }
        catch (Exception ex)
        {
            AppLog.Write("user settings dialog failed: " + ex);
        }
    }

    // Opens the native changelog dialog.
    private async void Changelog_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            OnWhatsNew(sender, e);
        }
        catch (Exception ex)
        {
            AppLog.Write("changelog dialog failed: " + ex);
        }
    }

    // ---- presentation helpers

    private static Color StatusColor(string status) => status switch
    {
        "online" => Theme.Success,
        "away" => Theme.Warning,
        "busy" => Theme.Danger,
        _ => Theme.TextMuted,
    };

    /// <summary>
    /// Gives each name a fixed colour: a hash with multiplier 31, kept non-negative, taken modulo
    /// the palette length. e.g. "ab" gives 97, then 97*31+98 = 3105, and with 8 entries 3105 % 8 =
    /// 1.
    /// </summary>
    private static Color ColorFor(string name)
    {
        var hash = 0;
        // unchecked lets the multiply wrap, and the mask clears the sign bit so the modulo index
        // is never negative.
        foreach (var c in name) unchecked { hash = (hash * 31 + c) & int.MaxValue; }
        return ParseHex(AvatarPalette[hash % AvatarPalette.Length]);
    }

    /// <summary>
    /// Eight hex digits are read as alpha first. Any other length reads red, green and blue from
    /// the first six digits with alpha 255, so fewer than six digits throws.
    /// </summary>
    private static Color ParseHex(string hex)
    {
        hex = hex.TrimStart('#');
        if (hex.Length == 8)
        {
            var a0 = Convert.ToByte(hex.Substring(0, 2), 16);
            var r0 = Convert.ToByte(hex.Substring(2, 2), 16);
            var g0 = Convert.ToByte(hex.Substring(4, 2), 16);
            var b0 = Convert.ToByte(hex.Substring(6, 2), 16);
            return Color.FromArgb(a0, r0, g0, b0);
        }
        var r = Convert.ToByte(hex.Substring(0, 2), 16);
        var g = Convert.ToByte(hex.Substring(2, 2), 16);
        var b = Convert.ToByte(hex.Substring(4, 2), 16);
        return Color.FromArgb(255, r, g, b);
    }

    /// <summary>
    /// Formats Major.Minor.Build, or returns "dev" when the assembly has no version.
    /// </summary>
    private static string AppVersion()
    {
        var ver = typeof(App).Assembly.GetName().Version;
        return ver is null ? "dev" : $"{ver.Major}.{ver.Minor}.{ver.Build}";
    }

    /// <summary>
    /// The first character is upper-cased, e.g. "bo" gives "B"; null or whitespace gives "?".
    /// </summary>
    private static string Initial(string? name)
        => string.IsNullOrWhiteSpace(name) ? "?" : name.Substring(0, 1).ToUpperInvariant();
}
