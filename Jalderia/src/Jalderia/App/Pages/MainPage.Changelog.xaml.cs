/*
 * Handles several main-page interactions: dropping a dragged channel onto another channel to
 * reorder it, opening a channel's access view or deleting it, opening a channel's menu, showing an
 * attachment image, matching members by user id, and showing release notes. A channel drop reads a
 * text payload, works out the target slot in the target channel's category, asks the shared
 * AppState to move the channel, and then has the page reload the server structure. Any failure in
 * that move-and-reload step is logged. The release notes are fed one release at a time into a
 * builder that owns a StackPanel, and that panel is then shown in a scrolling dialog.
 */
using System;
using System.IO;
using System.Linq;

using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

using Jalderia.Core;

namespace Jalderia.App.Pages;

public sealed partial class MainPage
{
    private sealed partial class ChannelActions
    {
        /// <summary>
        /// Drop handler for a channel row. The drag payload is text of the form
        /// "channel|&lt;id&gt;". The dragged channel is moved into this row's category at this
        /// row's current index, so the dropped channel takes the place of the channel it was
        /// dropped on.
        /// </summary>
        public async void MoveChannelDropped(object sender, DragEventArgs args)
        {
            var dropped = await args.DataView.GetTextAsync();
            // Only payloads that begin with the exact ordinal prefix are treated as channel drags.
            // Any other dropped text is ignored.
            if (dropped.StartsWith("channel|", StringComparison.Ordinal))
            {
                // The range slice removes the prefix, so "channel|abc" gives "abc".
                var draggedId = dropped["channel|".Length..];
                // Dropping a channel onto itself does nothing. The `is var state` pattern always
                // matches and only binds the current state, so the real condition is that a
                // current server summary exists.
                if (draggedId != channel.Id && AppState.Current is var state && state.CurrentServerSummary is { } server)
                {
                    // Lists this category's channels in display order: by position first, then by
                    // name when positions tie. The index is taken from this same order, so it
                    // matches what the user sees. If the dragged channel is already in this
                    // category, it is still in the list and is counted. For example, A(0), C(1),
                    // B(1) sorts to A, B, C, and a drop onto C gives index 2.
                    var ordered = state.Channels
                        .Where(c => c.CategoryId == channel.CategoryId)
                        .OrderBy(c => c.PositionInCategory)
                        .ThenBy(c => c.Name).ToList();
                    var index = ordered.FindIndex(c => c.Id == channel.Id);
                    // If this row's channel is not in the state's channel list, the index becomes
                    // the list count, which means the end of the category.
                    if (index < 0) index = ordered.Count;
                    try
                    {
                        // The sidebar is reloaded only after the move call returns, so it shows
                        // the server's new order. If the move throws, the reload is skipped.
                        await state.MoveChannelAsync(server.Id, draggedId, channel.CategoryId, index);
                        await page.ReloadServerStructureAsync();
                    }
                    catch (Exception ex)
                    {
                        // Errors from either the move or the reload are written to the log and are
                        // not rethrown or shown to the user.
                        AppLog.Write($"move channel failed: {ex}");
                    }
                }
            }
        }

        /// <summary>
        /// Right-click opens the access view for the channel this handler instance was created for.
        /// The event arguments are not used.
        /// </summary>
        public async void OpenChannelRightClick(object sender, RightTappedRoutedEventArgs e)
        {
            await page.ShowChannelAccessAsync(channel);
        }

        /// <summary>
        /// Deletion goes through the page helper, which asks for confirmation first.
        /// </summary>
        public async void DeleteChannelClicked(object sender, RoutedEventArgs e)
        {
            await page.DeleteChannelWithConfirmAsync(channel);
        }
    }

    /// <summary>
    /// Pairs a menu button with the actions of one channel, so that channel's menu opens anchored
    /// to that button.
    /// </summary>
    private sealed class MenuActions
    {
        /// <summary>
        /// The element the channel menu is anchored to when it is shown.
        /// </summary>
        public Button? menuButton;
        public ChannelActions actions;

        public void ShowChannelMenu(object sender, RoutedEventArgs e)
        {
            // Opens the channel menu held by the paired ChannelActions at the stored button.
            actions.channelMenu.ShowAt(menuButton);
        }
    }
    /// <summary>Shows the tapped attachment image in a dialog.</summary>
    private async void OnImageTapped(object sender, TappedRoutedEventArgs e)
    {
        // Only elements whose DataContext is a MessageVm are handled. Taps on anything else return
        // silently.
        if (sender is not FrameworkElement { DataContext: MessageVm vm }) return;
        // A message without an attachment URL shows nothing. This also keeps an empty string away
        // from new Uri, which throws on an empty string.
        if (string.IsNullOrEmpty(vm.AttachmentUrl)) return;
        var image = new Image { Source = new BitmapImage(new Uri(vm.AttachmentUrl)) };
        // Caps the displayed size. Uniform stretch keeps the aspect ratio, so a 1800×1200 image is
        // held within 900×600 and keeps its 3:2 shape.
        image.MaxWidth = 900; image.MaxHeight = 600;
        image.Stretch = Stretch.Uniform;
        // Uses "Image" as the title when the attachment has no name.
        var dialog = new ContentDialog { Title = vm.AttachmentName ?? "Image" };
        // The ScrollViewer lets an image that is larger than the dialog be scrolled rather than
        // clipped.
        dialog.Content = new ScrollViewer { Content = image };
        dialog.CloseButtonText = "Close";
        // In WinUI 3, a ContentDialog must be given the page's XamlRoot to know where to appear.
        dialog.XamlRoot = XamlRoot;
        await dialog.ShowAsync();
    }
}

public sealed partial class MainPage
{
    /// <summary>
    /// Holds one user id so that IsMember can be used as a predicate to pick out members with that
    /// id.
    /// </summary>
    private sealed class MemberMatch
    {
        public string userId;

        public bool IsMember(Member m)
        {
            // String == compares ordinally and is case-sensitive. A null userId matches only
            // members whose UserId is also null.
            return m.UserId == userId;
        }
    }
}

public sealed partial class MainPage
{
    /// <summary>
    /// Builds the release-notes content and shows it in a modal dialog. The method returns only
    /// after the dialog is closed.
    /// </summary>
    private async void OnWhatsNew(object sender, RoutedEventArgs e)
    {
        var panel = new StackPanel { Spacing = 12 };
        panel.MaxWidth = 560;
        // The builder is given the panel that every release is written into. That same panel later
        // becomes the dialog content.
        var builder = new ChangelogBuilder { panel = panel };
        // The local function hands the same captured builder to AddChangelogRelease by ref, so any
        // change the call makes to the builder carries over to the next release.
        void Line(string version, string date, string[] items) => AddChangelogRelease(version, date, items, ref builder);
        // Releases are passed newest first. Each call gives a version label, a period label and an
        // array in which every string is one item of that release.
        Line("3.0.70", "October 2026", new[] { "Restores the standard macOS application menu with Quit (Cmd-Q) and fixes old channel image URLs that expired at midnight." });
        Line("3.0.69", "October 2026", new[] { "Fixes the stale Windows version display and adds the missing macOS release notes. This build reports 3.0.69." });
        Line("3.0.68", "October 2026", new[] { "macOS repositions the main window onto the active display whenever the app is activated or reopened." });
        Line("3.0.67", "October 2026", new[] { "Fixes macOS startup by explicitly finishing NSApplication launch before showing the main window." });
        Line("3.0.66", "October 2026", new[] { "macOS now opens on the active menu-bar display and forces the main window to the front." });
        Line("3.0.65", "October 2026", new[] { "macOS now uses an explicit AppKit application delegate and hosted SwiftUI window, removing SwiftUI scene lifecycle failures." });
        Line("3.0.64", "October 2026", new[] { "macOS now creates its main window explicitly from the app delegate instead of relying on SwiftUI scene restoration." });
        Line("3.0.63", "October 2026", new[] { "Disables macOS window state restoration so the single main window is created on every launch." });
        Line("3.0.62", "October 2026", new[] { "macOS clears stale saved window state and opens the single main window reliably." });
        Line("3.0.61", "October 2026", new[] { "macOS uses a single-window scene with a deterministic default size instead of WindowGroup restoration." });
        Line("3.0.60", "October 2026", new[] { "macOS forces the largest window onto the main display after launch, including restored windows." });
        Line("3.0.59", "October 2026", new[] { "macOS centers its main window on the active display and restores the Keychain session after the window opens." });
        Line("3.0.58", "October 2026", new[] { "Restores the macOS main window after the 3.0.57 launch regression; window activation and centering now happen from the root view." });
        Line("3.0.57", "October 2026", new[] { "macOS single-instance and window-reopen handling; the app now centers its window on screen." });
        Line("3.0.56", "October 2026", new[] { "Fixes macOS query URLs, including workspace-scoped DM loading." });
        Line("3.0.55", "October 2026", new[] { "Preview server is now the default, with in-app account creation on Windows and macOS." });
        Line("3.0.54", "October 2026", new[] { "Fixes x64 startup by replacing the architecture-mismatched ProtectedData assembly with native Windows DPAPI." });
        Line("3.0.53", "October 2026", new[] { "Fixes the 3.0.52 startup spinner by removing the automatic elevation relaunch; the app now always starts asInvoker." });
        Line("3.0.52", "October 2026", new[] { "File drops now use a native OLE drop target, and the app relaunches as a standard user if an installer started it elevated." });
        Line("3.0.51", "October 2026", new[] { "Dropped/pasted images now show a pending attachment thumbnail and filename in the composer, with a remove button; Send includes the attachment." });
        Line("3.0.50", "October 2026", new[] { "Windows file drag/drop now works through the top-level window as well as the composer; verified with a JPEG drop in the Windows 11 VM." });
        Line("3.0.49", "October 2026", new[] { "Windows now installs drop handlers at the page root with handledEventsToo, so Explorer and browser image drags are accepted anywhere in the window." });
        Line("3.0.48", "October 2026", new[] { "Fixed Windows drag-and-drop and clipboard image uploads by accepting drops on the whole window and the composer." });
        Line("3.0.47", "October 2026", new[] { "Image uploads are more reliable: drag files onto the composer, paste images from the clipboard, and common image formats are accepted." });
        Line("3.0.46", "October 2026", new[] { "Direct messages are now scoped to the active workspace; old global DM conversations no longer appear in every server." });
        Line("3.0.45", "October 2026", new[] { "Workspace switching now ignores stale server responses, so members from the previous workspace cannot leak into the new one." });
        Line("3.0.44", "October 2026", new[] { "Join/leave chimes, a green border for the active speaker, and more reliable online presence in the member list." });
        Line("3.0.43", "October 2026", new[] { "macOS voice controls are now icon-only (join, mic, camera, screen share, leave)." });
        Line("3.0.42", "October 2026", new[] { "Send is now inside the composer next to the attachment control instead of a separate button." });
        Line("3.0.41", "October 2026", new[] { "Icon-only voice controls (mic, stream, mute, fullscreen, leave), right-hand voice chat that can be hidden, and removal of stale test participants." });
        Line("3.0.40", "October 2026", new[] { "Fullscreen video, per-participant and per-stream volume/mute, and a draggable camera PiP over screen shares. Stopped cameras and screen shares now disappear immediately." });
        Line("3.0.39", "October 2026", new[] { "Windows voice/video now runs the SelvaTo JS SDK in WebView2 — the same media stack as Electron — for reliable Mac↔Windows video and screen sharing." });
        Line("3.0.38", "October 2026", new[] { "Windows seeds existing voice participants on join, so already-connected users appear immediately.", "Remote video uses opaque BGRA, fixing grey Mac camera/screen tiles caused by transparent alpha." });
        Line("3.0.37", "October 2026", new[] { "Windows converts I420/NV12/RGBA decoded video to BGRA, fixing grey Mac camera/screen tiles." });
        Line("3.0.36", "October 2026", new[] { "Windows removes remote video tiles and stops dead video streams when a participant leaves.", "Fixes grey leftover screen/camera tiles and the short audio stall when someone joins or leaves." });
        Line("3.0.35", "October 2026", new[] { "Fixed Mac camera/screen video appearing grey on Windows.", "Remote video tracks are keyed consistently; Mac video publishes without simulcast for cross-client compatibility." });
        Line("3.0.34", "October 2026", new[] { "The update button shows the target version next to the download icon." });
        Line("3.0.33", "October 2026", new[] { "Updates are opt-in: a top-right Update button appears when a new version is available.", "The client only checks for updates at startup; nothing downloads or restarts until you click Update." });
        Line("3.0.32", "October 2026", new[] { "Channels have a visible ⋯ menu for manage access and delete." });
        Line("3.0.31", "October 2026", new[] { "Create and manage channels and categories from the sidebar.", "Category headers have + (new text channel) and ⋯ (new text/voice channel, rename, delete).", "Right-click a channel for Manage access or Delete channel; + New category adds a section." });
        Line("3.0.30", "October 2026", new[] { "Uploaded avatars now appear in the member list, direct messages, message history and the user bar." });
        Line("3.0.29", "October 2026", new[] { "Emoji and attach are now part of the composer toolbar; attach uses a paperclip icon instead of the word.", "The thread composer keeps emoji but hides attach (thread attachments are not supported yet)." });
        Line("3.0.28", "October 2026", new[] { "Multi-line code blocks now stay in one block; use Shift+Enter to add lines." });
        Line("3.0.27", "October 2026", new[] { "Typing `code` now formats inline code live.", "Typing ``` then Enter starts a code block; Shift+Enter adds lines inside it.", "**bold**, *italic* and ~~strikethrough~~ convert as you type.", "Fixed code/quote formatting leaking into the next message." });
        Line("3.0.26", "October 2026", new[] { "Fixed the voice-channel Send button so it sends the voice composer's message." });
        Line("3.0.25", "October 2026", new[] { "Rich message composer: select text and apply bold, italic, strikethrough, inline code, code block, quote and bullet lists.", "Formatting toolbar plus Ctrl+B / Ctrl+I / Ctrl+Shift+X / Ctrl+E / Ctrl+Alt+C shortcuts.", "Messages send the same HTML as the Electron client." });
        Line("3.0.24", "October 2026", new[] { "Admin panel now shows each user's client operating system (e.g. Windows 11 (ARM64), macOS)." });
        Line("3.0.23", "October 2026", new[] { "Fixed version reporting: the app now sends its real 3.0.x version, so the admin panel stops showing 0.0.0." });
        Line("3.0.19", "October 2026", new[] { "The client now reports its real version to the server, so the admin panel shows the correct 3.0.x version.", "Admin panel treats the native 3.x line separately from legacy Electron 0.1.x." });
        Line("3.0.18", "October 2026", new[] { "Stop sharing now unpublishes the screen and system audio; the local preview disappears immediately.", "Local preview while you share.", "Streaming settings: microphone, speaker, camera, codec (VP8/H264/VP9/AV1) and 30/60 FPS.", "Remote screen and camera tracks render together and are removed when the peer leaves.", "Single UI-thread video pump fixes crashes with multiple simultaneous video tracks.", "Jalderia app icon and installer shortcut icon." });
        Line("3.0.17", "October 2026", new[] { "Streaming settings UI (devices, codec, framerate).", "Local preview tile for your own share.", "App icon matching the Jalderia artwork.", "Screen-share stop control (stability fixed in 3.0.18)." });
        Line("3.0.16", "October 2026", new[] { "Bundled per-app audio helpers are unblocked on first use." });
        Line("3.0.15", "October 2026", new[] { "Search overlay with Ctrl/Cmd+K and clickable results." });
        Line("3.0.14", "October 2026", new[] { "Drag and drop to reorder channels and categories." });
        Line("3.0.13", "October 2026", new[] { "Live delivery for new direct-message conversations; DMs re-subscribe automatically." });
        Line("3.0.12", "October 2026", new[] { "Multi-share video grid in voice channels." });
        Line("3.0.11", "October 2026", new[] { "Per-app audio when sharing a window (x64; falls back on ARM64)." });
        Line("3.0.10", "October 2026", new[] { "In-app screen/window picker with thumbnails and per-window capture." });
        Line("3.0.9", "October 2026", new[] { "Member popover with group pills and a Send Message shortcut." });
        Line("3.0.8", "October 2026", new[] { "Cog icons for workspace/user settings; sign-out moved to the workspace rail." });
        Line("3.0.7", "October 2026", new[] { "Camera publishing in voice channels." });
        Line("3.0.6", "October 2026", new[] { "Classic emoticons like :D and :) render as emoji, plus :shortcodes:." });
        Line("3.0.5", "October 2026", new[] { "Emoji picker, light Markdown formatting (**bold**, *italic*, `code`) and rich-text rendering." });
        Line("3.0.4", "October 2026", new[] { "Light and dark themes, persisted across launches and applied to dialogs." });
        Line("3.0.3", "October 2026", new[] { "Workspace settings for groups and per-channel access." });
        Line("3.0.2", "October 2026", new[] { "The version shown in the app is read from the build; 3.0.2 release." });
        Line("3.0.1", "October 2026", new[] { "Velopack installer with automatic updates.", "User settings, typing indicators, changelog and avatar uploads." });
        // A release with several items passes one string per item.
        Line("3.0.0", "October 2026", new[]
        {
            "First native Windows client (WinUI 3) — no Electron, no bundled browser.",
            "Accounts, servers, channels and real-time chat.",
            "Voice channels with explicit Join and screen sharing with system audio.",
            "Direct messages, threads, reactions, mentions, edit/delete and attachments.",
            "Unread/mention badges, workspace rail and V2-style layout.",
            "Status menu, toast notifications and image lightbox.",
            "Create-workspace dialog and @mention autocomplete.",
            "Instant message sends without chat reflow."
        });
        // The older pre-3.0 releases follow after the 3.0.x entries.
        Line("0.1.39", "April 2026", new[] { "@mentions with autocomplete, coloured pills and notifications.", "Channel access filtering enforced on send." });
        Line("0.1.38", "April 2026", new[] { "Edit an existing group's colour from Workspace Settings." });

        // The dialog takes its theme from Theme.Element so it is drawn in the same theme as the
        // element it reads from.
        var dialog = new ContentDialog();
        dialog.RequestedTheme = Theme.Element;
        dialog.Title = "What's new";
        // MaxHeight 520 keeps a long changelog scrolling inside the dialog. Together with the
        // panel's 560 width cap, this keeps the dialog to a fixed footprint.
        dialog.Content = new ScrollViewer { Content = panel, MaxHeight = 520 };
        dialog.CloseButtonText = "Close";
        // As with the image dialog, the page's XamlRoot must be set before ShowAsync.
        dialog.XamlRoot = XamlRoot;
        await dialog.ShowAsync();
    }
}
