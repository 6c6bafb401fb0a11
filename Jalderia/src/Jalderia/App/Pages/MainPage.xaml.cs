/*
 * Code-behind for the main page: it binds the message lists to the shared AppState collections and
 * subscribes to AppState, voice, update and file-drop events while the page is loaded. Each state
 * event is queued onto the page's DispatcherQueue, where it rebuilds the server list, sidebar or
 * views, or updates the typing and thread indicators. Selecting a server first awaits AppState,
 * then opens its first non-voice channel. Channel selection also clears any pending attachment
 * before redrawing. Theme colours are read through static aliases, and channel-management rights
 * come from the current server's role or owner id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SelvaTo.Rtc;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Jalderia.App.Controls;
using Jalderia.App.Dialogs;
using Jalderia.App.Native;
using Jalderia.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using UiColor = Windows.UI.Color;

namespace Jalderia.App.Pages;

public sealed partial class MainPage : Page
{
    /// <summary>
    /// Guards the event wiring in MainPage_Loaded so that repeated Loaded events do not attach
    /// duplicate handlers; MainPage_Unloaded resets it to false after detaching them.
    /// </summary>
    private bool _subscribed;
    private UploadedFile? _pendingAttachment;
    private JoinVoiceResponse? _voiceWebJoin;
    private Channel? _voiceWebChannel;
    private bool _voiceWebReady;
    private bool _voiceWebInited;
    private bool _voiceFullscreen;
    private bool _voiceChatHidden;
    private AppWindow? _appWindow;
    private string? _updateVersion;
    private readonly List<RemoteVideoTile> _remoteVideos = new();
    private Image? _localPreviewImage;
    private SoftwareBitmapSource? _localPreviewSource;
    private DateTime _lastPreviewTick = DateTime.MinValue;
    /// <summary>
    /// Shared container for video tiles, centred and capped at 940 pixels wide with a 14-pixel
    /// bottom margin.
    /// </summary>
    private readonly Grid _videoHost = new() { MaxWidth = 940, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 14) };
    private readonly List<(Border Tile, Image Image, string Key)> _videoTiles = new();
    private readonly List<VideoPumpEntry> _videoStreams = new();
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? _videoTimer;
    private readonly HashSet<string> _collapsedSections = new();
    private readonly CancellationTokenSource _videoCts = new();
    private ScreenCapture? _screenCapture;
    private VideoSource? _screenSource;
    private DateTime _lastTyping = DateTime.MinValue;
    private Flyout? _mentionFlyout;
    private CancellationTokenSource? _searchCts;

    /// <summary>
    /// Builds a round colour swatch: the corner radius is half the size, so the default size of 10
    /// gives a radius of 5 and a full circle.
    /// </summary>
    private static Border ColorDot(string color, double size = 10) =>
        new() { Width = size, Height = size, CornerRadius = new CornerRadius(size / 2), Background = new SolidColorBrush(ParseHex(color)), VerticalAlignment = VerticalAlignment.Center };

    // ── Workspace settings ────────────────────────────────────────────

    private async void WorkspaceSettings_Click(object sender, RoutedEventArgs e) =>
        await ShowWorkspaceSettingsAsync();

    /// <summary>
    /// Does nothing when no server is selected. The groups section is added to the dialog body
    /// before it is shown, and a Secondary result applies the rename.
    /// </summary>
    private async Task ShowWorkspaceSettingsAsync()
    {
        var server = AppState.Current.CurrentServerSummary;
        if (server is null) return;
        var dialog = new WorkspaceSettingsDialog(server);
        dialog.Body.Children.Add(GroupsSection(server.Id));
        // A ContentDialog needs its XamlRoot before ShowAsync, or WinUI cannot place it.
        dialog.XamlRoot = XamlRoot;
        if (await dialog.ShowAsync() == ContentDialogResult.Secondary) ApplyServerRename();
    }

    // ── Channel access controls ───────────────────────────────────────

    private async Task ShowChannelAccessAsync(Channel channel)
    {
        // Delegates entirely to EditChannelAccessAsync.
        await EditChannelAccessAsync(channel);
    }

    // ── Theme ─────────────────────────────────────────────────────────

    private static UiColor BgMain => Theme.AppBackground;
    /// <summary>
    /// These aliases are expression-bodied, so each read returns Theme's current value rather than
    /// a copy taken at startup.
    /// </summary>
    private static UiColor BgSidebar => Theme.SidebarBackground;
    private static UiColor BgChat => Theme.PanelBackground;
    private static UiColor TextMain => Theme.TextSecondary;
    private static UiColor TextDim => Theme.TextMuted;
    private static UiColor AccentColor => Theme.Accent;
    private static UiColor Green => Theme.Success;
    private static UiColor Red => Theme.Danger;
    private static UiColor ActiveRow => Theme.ActiveRow;
    private static UiColor HoverRow => Theme.HoverRow;

    public MainPage()
    {
        InitializeComponent();
        // The thread composer is set up without the attach button.
        ThreadComposer.ShowAttach = false;
        // Ctrl+K global search — works wherever focus happens to be.
        var accel = new KeyboardAccelerator { Key = VirtualKey.K, Modifiers = VirtualKeyModifiers.Control };
        // Marking the accelerator handled stops Ctrl+K from also reaching the focused control.
        accel.Invoked += (_, args) => { args.Handled = true; OpenSearch(); };
        KeyboardAccelerators.Add(accel);
        // The text and voice lists share one Messages collection, so both show the same current
        // channel messages.
        TextMessageList.ItemsSource = AppState.Current.Messages;
        VoiceMessageList.ItemsSource = AppState.Current.Messages;
        DmMessageList.ItemsSource = AppState.Current.DmMessages;
        ThreadMessageList.ItemsSource = AppState.Current.ThreadMessages;
        Loaded += MainPage_Loaded;
        Unloaded += MainPage_Unloaded;
    }

    private async void MainPage_Loaded(object sender, RoutedEventArgs e)
    {
        var state = AppState.Current;
        if (!_subscribed)
        {
            state.ServersChanged += OnServersChanged;
            state.ChannelsChanged += OnChannelsChanged;
            state.MessagesChanged += OnMessagesChanged;
            state.ConnectionChanged += OnConnectionChanged;
            state.VoiceChanged += OnVoiceChanged;
            state.DmsChanged += OnDmsChanged;
            state.ThreadChanged += OnThreadChanged;
            state.TypingChanged += OnTypingChanged;
            state.VideoTrackSubscribed += OnVideoTrackSubscribed;
            state.Voice.VideoTrackUnsubscribed += OnVideoTrackUnsubscribed;
            state.Voice.ParticipantLeft += OnParticipantLeft;
            // Files dropped on the window: through OLE drag-drop, or WM_DROPFILES where OLE can't reach.
            FileDropTarget.FilesDropped += Window_FilesDropped;
            // WireComposer runs here inside the guard, so each of the four composers is wired once
            // per subscription.
            MainWindow.FilesDropped += OnWmDropFiles;
            WireComposer(TextComposer);
            WireComposer(DmComposer);
            WireComposer(VoiceComposer);
            WireComposer(ThreadComposer);
            _subscribed = true;
        }

        // Everything from here on runs on every Loaded, not only the first.
        VersionButton.Content = AppVersion() + " ✦  What's new";
        UpdateUserBar();
        RebuildServers();
        // Removing the handler before adding it leaves exactly one subscription, even though this
        // sits outside the _subscribed guard.
        UpdateService.UpdateAvailable -= OnUpdateAvailable;
        UpdateService.UpdateAvailable += OnUpdateAvailable;
        if (UpdateService.HasPendingUpdate) ShowUpdateIndicator(UpdateService.PendingVersion!);

        // Servers are fetched only when none are cached. Conversations are reloaded on every load.
        if (state.Servers.Count == 0) await state.LoadServersAsync();
        await state.LoadConversationsAsync(null);

        // A server is auto-selected only when servers exist and none is selected yet, so an
        // earlier choice survives a reload.
        if (state.Servers.Count > 0 && state.CurrentServerSummary is null)
            await SelectServerAsync(state.Servers[0]);

        RefreshViews();
    }

    private void MainPage_Unloaded(object sender, RoutedEventArgs e)
    {
        // This event is detached before the guard because MainPage_Loaded attaches it whether or
        // not _subscribed was set.
        UpdateService.UpdateAvailable -= OnUpdateAvailable;
        var state = AppState.Current;
        if (!_subscribed) return;
        state.ServersChanged -= OnServersChanged;
        state.ChannelsChanged -= OnChannelsChanged;
        state.MessagesChanged -= OnMessagesChanged;
        state.ConnectionChanged -= OnConnectionChanged;
        state.VoiceChanged -= OnVoiceChanged;
        state.DmsChanged -= OnDmsChanged;
        state.ThreadChanged -= OnThreadChanged;
        state.TypingChanged -= OnTypingChanged;
        state.VideoTrackSubscribed -= OnVideoTrackSubscribed;
        state.Voice.VideoTrackUnsubscribed -= OnVideoTrackUnsubscribed;
        state.Voice.ParticipantLeft -= OnParticipantLeft;
        FileDropTarget.FilesDropped -= Window_FilesDropped;
        MainWindow.FilesDropped -= OnWmDropFiles;
        _subscribed = false;
    }

    // ── State change handlers ─────────────────────────────────────────

    private void OnServersChanged() => DispatcherQueue.TryEnqueue(() => { RebuildServers(); UpdateUserBar(); });
    /// <summary>
    /// Each handler queues its work on the page's DispatcherQueue, so UI rebuilds happen there
    /// whatever thread raises the event.
    /// </summary>
    private void OnChannelsChanged() => DispatcherQueue.TryEnqueue(RebuildSidebar);
    private void OnMessagesChanged() => DispatcherQueue.TryEnqueue(() => { ScrollMessages(); });
    private void OnConnectionChanged() => DispatcherQueue.TryEnqueue(() => { });
    private void OnVoiceChanged() => DispatcherQueue.TryEnqueue(() => { RebuildSidebar(); RefreshViews(); });
    private void OnThreadChanged() => DispatcherQueue.TryEnqueue(() =>
    {
        // The thread panel is visible only while AppState has an active thread parent id.
        ThreadPanel.Visibility = AppState.Current.ActiveThreadParentId is null ? Visibility.Collapsed : Visibility.Visible;
        ScrollToBottom(ThreadMessageList);
    });
    private void OnTypingChanged() => DispatcherQueue.TryEnqueue(() =>
    {
        var names = AppState.Current.TypingUsers.ToList();
        // No names gives an empty string, one name gives "x is typing…", and two names give "x, y
        // are typing…".
        var text = names.Count == 0 ? "" : names.Count == 1 ? $"{names[0]} is typing…" : string.Join(", ", names) + " are typing…";
        TextTypingText.Text = text;
        // Empty text collapses both indicators, so no blank row is left in the layout.
        TextTypingText.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        VoiceTypingText.Text = text;
        VoiceTypingText.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    });
    private void OnDmsChanged() => DispatcherQueue.TryEnqueue(() => { RebuildSidebar(); RefreshViews(); ScrollToBottom(DmMessageList); });

    // ── Workspace / Channel selection ─────────────────────────────────

    private async Task SelectServerAsync(Server server)
    {
        await AppState.Current.SelectServerAsync(server);
        // If, after the await, the current server is not this one, later UI updates are skipped so
        // a stale selection does not overwrite the screen.
        if (AppState.Current.CurrentServerSummary?.Id != server.Id) return;
        RebuildServers();
        WorkspaceNameText.Text = server.Name;
        InviteButton.Visibility = Visibility.Visible;
        // Opens the first non-voice channel. With none, only the sidebar is redrawn.
        var first = AppState.Current.Channels.FirstOrDefault(c => !IsVoice(c));
        if (first != null) await SelectChannelAsync(first); else RebuildSidebar();
    }

    private async Task SelectChannelAsync(Channel channel)
    {
        await AppState.Current.SelectChannelAsync(channel);
        // Clearing the pending attachment stops a file queued in one channel from being sent in
        // the next.
        _pendingAttachment = null;
        RebuildSidebar();
        RefreshViews();
    }

    /// <summary>
    /// Channel type is matched case-insensitively, so "Voice" and "VOICE" also count.
    /// </summary>
    private static bool IsVoice(Channel c) => string.Equals(c.Type, "voice", StringComparison.OrdinalIgnoreCase);
    private static bool CanManageChannels()
    {
        var state = AppState.Current;
        var role = state.CurrentServerSummary?.Role;
        // An owner or admin role is enough. Otherwise the server's OwnerId is compared with the
        // signed-in session's user id.
        if (role == "owner" || role == "admin") return true;
        var server = state.CurrentServer?.Server;
        return server is not null && server.OwnerId == state.Auth.Session?.UserId;
    }
    private async Task ReloadServerStructureAsync()
    {
        var server = AppState.Current.CurrentServerSummary;
        if (server is null) return;
        // Selecting the already-current server again reloads its structure, and the sidebar and
        // views are then redrawn from it.
        await AppState.Current.SelectServerAsync(server);
        RebuildSidebar();
        RefreshViews();
    }
}
