/*
 * Holds the client's one shared state: it builds the REST client, auth, realtime socket and voice
 * services, keeps observable collections of servers, channels, channel messages, DM conversations
 * and thread replies, and raises payload-free change events that the UI listens to. User actions
 * go out either as REST calls through Api or as typed socket messages through Ws. Socket events
 * come back through HandleWsMessage, which updates the collections and raises the matching event.
 * Loaders capture an id before each await and compare it afterwards, so they drop results the user
 * has already navigated away from. Channel and thread sends add a "pending" entry that the
 * server's echo replaces or a 12-second timer removes.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using SelvaTo.Rtc;
using Jalderia.Core;
using Jalderia.Media;

namespace Jalderia.App;

/// <summary>Root app state: auth, API client, realtime and media services.</summary>
public sealed class AppState
{
    /// <summary>
    /// The only handle on the DM poll timer. StartDmPolling replaces it and LogoutAsync disposes it
    /// and sets it to null.
    /// </summary>
    private System.Threading.Timer? _dmPollTimer;
    /// <summary>
    /// Created once when the type loads. The constructor is private, so every caller shares these
    /// services and collections.
    /// </summary>
    public static AppState Current { get; } = new();

    /// <summary>
    /// Used for every socket payload in HandleWsMessage. Property names bind regardless of letter
    /// case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    public ApiClient Api { get; }
    public AuthService Auth { get; }
    public WsClient Ws { get; }
    public VoiceService Voice { get; }

    /// <summary>
    /// Optional marshaller set by the host. When it is null, socket events and poll ticks run on
    /// whichever thread raised them. When it is set, each one is wrapped in a closure and passed to
    /// it.
    /// </summary>
    public Action<Action>? Dispatch { get; set; }

    public ObservableCollection<Server> Servers { get; } = new();
    public ObservableCollection<Channel> Channels { get; } = new();
    public ObservableCollection<MessageVm> Messages { get; } = new();
    public ObservableCollection<DMConversation> Conversations { get; } = new();
    public ObservableCollection<MessageVm> DmMessages { get; } = new();
    /// <summary>
    /// Unread count per conversation id. A dm.new for any conversation other than the active one
    /// increments it, SelectConversationAsync sets it to 0, and logout clears it.
    /// </summary>
    public Dictionary<string, int> DmUnread { get; } = new();
    public ObservableCollection<MessageVm> ThreadMessages { get; } = new();
    /// <summary>
    /// Non-null means a DM view is open. SelectChannelAsync and SelectServerAsync set it back to
    /// null, and loads compare against it to detect stale results.
    /// </summary>
    public string? ActiveConversationId { get; private set; }
    /// <summary>
    /// Id of the message whose thread is open, or null. Thread loads, thread sends and the
    /// thread.new and thread.updated events all check against it.
    /// </summary>
    public string? ActiveThreadParentId { get; private set; }

    /// <summary>
    /// Full detail, with members and channels, assigned only after a fetch succeeds and only if the
    /// same server is still selected.
    /// </summary>
    public ServerDetail? CurrentServer { get; private set; }
    public Channel? CurrentChannel { get; set; }
    /// <summary>
    /// Set before the server detail is fetched, so it always names the latest requested server. It
    /// scopes DM loads, invites and reloads triggered by structural events.
    /// </summary>
    public Server? CurrentServerSummary { get; private set; }

    /// <summary>Unread message counts per channel id.</summary>
    public Dictionary<string, int> Unread { get; } = new();
    /// <summary>
    /// Becomes true when a message in a channel other than the current one lists the signed-in user
    /// among its mentions. It is reset to false when that channel is opened.
    /// </summary>
    public Dictionary<string, bool> MentionUnread { get; } = new();

    /// <summary>Users currently in each voice channel, by channel id.</summary>
    public Dictionary<string, HashSet<string>> VoiceUsers { get; } = new();

    /// <summary>
    /// Usernames typing in the current channel. Each typing event schedules its own removal 4
    /// seconds later.
    /// </summary>
    public HashSet<string> TypingUsers { get; } = new();
    /// <summary>
    /// Written by SetError for failed server and channel loads and by the "error" socket event. No
    /// code here clears it.
    /// </summary>
    public string? LastError { get; set; }

    /// <summary>
    /// None of these events carry data; listeners read the collections and properties again.
    /// </summary>
    public event Action? ServersChanged;
    public event Action? ChannelsChanged;
    public event Action? MessagesChanged;
    public event Action? ConnectionChanged;
    public event Action? VoiceChanged;
    public event Action? TypingChanged;
    public event Action? DmsChanged;
    public event Action? ThreadChanged;
    /// <summary>
    /// Forwards the voice service's track, identity and name unchanged.
    /// </summary>
    public event Action<RemoteVideoTrack, string, string>? VideoTrackSubscribed;

    /// <summary>Resolve the app version: prefer the stamped assembly version.
    /// If the binary isn't version-stamped (a plain `dotnet build`), fall back
    /// to the file's ProductVersion metadata.</summary>
    public static string AppVersion => ResolveVersion();

    /// <summary>Client OS sent to the server on WS connect.</summary>
    public static string ClientOs => ResolveOs();

    /// <summary>
    /// Example: an x64 process on build 22631 gives "Windows 11 (x64)", and build 19045 gives
    /// "Windows 10 (x64)". Architectures other than the three listed leave arch empty, so only the
    /// Windows name is returned.
    /// </summary>
    private static string ResolveOs()
    {
        if (OperatingSystem.IsWindows())
        {
            // Build numbers 22000 and above are labelled Windows 11; anything lower is labelled
            // Windows 10.
            var winMajor = Environment.OSVersion.Version.Build >= 22000 ? "Windows 11" : "Windows 10";
            var arch = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture switch
            {
                System.Runtime.InteropServices.Architecture.Arm64 => "ARM64",
                System.Runtime.InteropServices.Architecture.X64 => "x64",
                System.Runtime.InteropServices.Architecture.X86 => "x86",
                _ => "",
            };
            return string.IsNullOrEmpty(arch) ? winMajor : $"{winMajor} ({arch})";
        }
        if (OperatingSystem.IsMacOS()) return "macOS";
        if (OperatingSystem.IsLinux()) return "Linux";
        return "Unknown";
    }

    private static string ResolveVersion()
    {
        var assemblyVersion = typeof(AppState).Assembly.GetName().Version;
        if (assemblyVersion is not null && (assemblyVersion.Major != 0 || assemblyVersion.Minor != 0 || assemblyVersion.Build != 0))
            return $"{assemblyVersion.Major}.{assemblyVersion.Minor}.{assemblyVersion.Build}";

        // Fallback for `dotnet build` outputs without version stamping.
        var fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(Environment.ProcessPath ?? "").ProductVersion;
        if (!string.IsNullOrWhiteSpace(fileVersion))
        {
            // Build metadata after '+' is cut off and a leading 'v' is stripped, so "v2.1.0+meta"
            // becomes "2.1.0".
            return fileVersion.Split('+')[0].Trim().TrimStart('v');
        }

        // Returned when neither the assembly nor the file metadata yields a version.
        return "0.0.0";
    }

    /// <summary>
    /// Api is built first because Auth and Voice take it. The two Log assignments are static, so
    /// they apply to every WsClient and VoiceService.
    /// </summary>
    private AppState()
    {
        Api = new ApiClient();
        var store = new SessionStore();
        Auth = new AuthService(Api, store);
        // These lambdas read Auth.Session each time Ws calls them, so a later login or token
        // change is picked up without rebuilding the socket client.
        Ws = new WsClient(() => Auth.Session?.AccessToken, () => Auth.Session?.ServerUrl, AppVersion, ClientOs);
        Voice = new VoiceService(Api);
        AppLog.Write($"app version: {AppVersion}, os: {ClientOs}");
        WsClient.Log = AppLog.Write;
        VoiceService.Log = AppLog.Write;

        // On every connect, presence and the current channel view are sent again without waiting
        // for them. Both change events fire on connect and on disconnect.
        Ws.ConnectionChanged += c =>
        {
            if (c)
            {
                _ = SendPresenceAsync();
                if (CurrentChannel != null) _ = SubscribeChannelAsync(CurrentChannel.Id);
            }
            ConnectionChanged?.Invoke();
            VoiceChanged?.Invoke();
        };
        // Raw socket events are routed through Dispatch when it is set, so all collection changes
        // in HandleWsMessage happen where the host chooses.
        Ws.Message += (type, d) =>
        {
            if (Dispatch is null) HandleWsMessage(type, d);
            else Dispatch(() => HandleWsMessage(type, d));
        };
        Voice.StateChanged += () => VoiceChanged?.Invoke();
        Voice.VideoTrackSubscribed += (track, identity, name) => VideoTrackSubscribed?.Invoke(track, identity, name);
    }

    public bool IsAuthenticated => Auth.IsAuthenticated;
    public bool IsDmActive => ActiveConversationId != null;
    public string Username => Auth.Session?.Username ?? "";
    public string ServerUrl => Auth.Session?.ServerUrl ?? "";
    public bool IsOnline => Ws.IsConnected;
    /// <summary>
    /// Sums channel counts only; DmUnread is not included.
    /// </summary>
    public int TotalUnread => Unread.Values.Sum();

    /// <summary>
    /// Restores a saved session and starts the socket only if the restore succeeded. DM polling
    /// starts either way, and each poll returns early while signed out or disconnected. The result
    /// tells the caller whether a session exists.
    /// </summary>
    public async Task<bool> InitializeAsync()
    {
        var ok = await Auth.RestoreAsync();
        if (ok) StartWs();
        StartDmPolling(); // DM liveness independent of ws
        return ok;
    }

    /// <summary>
    /// Exceptions from Auth.LoginAsync reach the caller, so the socket and poller start only after
    /// a successful login. LoadServersAsync catches its own errors.
    /// </summary>
    public async Task LoginAsync(string serverUrl, string email, string password)
    {
        await Auth.LoginAsync(serverUrl, email, password);
        StartWs();
        StartDmPolling();
        await LoadServersAsync();
    }

    /// <summary>
    /// The poll timer is stopped first, then the socket, voice and auth are shut down in turn, and
    /// only then is state cleared. No AppState events are raised; listeners see the cleared
    /// collections through their own collection-change notifications.
    /// </summary>
    public async Task LogoutAsync()
    {
        _dmPollTimer?.Dispose();
        _dmPollTimer = null;
        await Ws.StopAsync();
        await Voice.LeaveAsync();
        await Auth.LogoutAsync();
        Servers.Clear(); Channels.Clear(); Messages.Clear();
        Conversations.Clear(); DmMessages.Clear(); DmUnread.Clear(); ActiveConversationId = null;
        Unread.Clear(); MentionUnread.Clear();
        CurrentServer = null; CurrentServerSummary = null; CurrentChannel = null;
    }

    private void StartWs() => Ws.Start();

    /// <summary>Restart the ws connection so the server re-scopes the broadcast
    /// set to actual ws-member conversations (member list is snapshotted at connect).</summary>
    private async Task RestartWsAsync()
    {
        // Errors from stopping or starting are swallowed, so OpenDmAsync and PollDmsAsync continue
        // after a failed restart.
        try { await Ws.StopAsync(); Ws.Start(); } catch { }
    }

    private void StartDmPolling()
    {
        _dmPollTimer?.Dispose();
        // The first poll runs 30 seconds after start, then every 30 seconds. The callback runs on
        // a thread-pool thread, so the poll is handed to Dispatch, as realtime events are, and the
        // conversation list is only changed on the UI thread. Disposing any previous timer first
        // keeps at most one poller alive across repeated logins.
        _dmPollTimer = new System.Threading.Timer(_ =>
        {
            if (Dispatch is null) _ = PollDmsAsync();
            else Dispatch(() => _ = PollDmsAsync());
        }, null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
    }

    /// <summary>Every 30s: if a new DM thread appeared in the list while we're
    /// ws-connected, the server may not know about it yet (its broadcast set is
    /// built at ws-connect). Restart ws to re-scope. Cheap when nothing new.</summary>
    private async Task PollDmsAsync()
    {
        try
        {
            // Stops early while signed out or disconnected. A restart would not help while
            // disconnected, because the next connect builds a fresh broadcast set anyway.
            if (!IsAuthenticated || !Ws.IsConnected) return;
            var before = Conversations.Select(c => c.Id).ToHashSet();
            // With no server selected there is nothing to compare, so the poll ends without a
            // request.
            var serverId = CurrentServerSummary?.Id; // DMs are per-server now
            if (serverId == null) return;
            await LoadConversationsAsync(serverId);
            var after = Conversations.Select(c => c.Id).ToHashSet();
            // Only newly added ids trigger a restart. Example: before {a,b}, after {a,b,c} leaves
            // {c}, so the socket restarts. Before {a,b}, after {a} leaves nothing, so it does not.
            // A failed load leaves the list unchanged and therefore never restarts.
            if (after.Except(before).Any()) await RestartWsAsync();
        }
        catch { }
    }

    // ---------- data loading ----------

    public async Task LoadServersAsync()
    {
        // Servers is cleared only after the fetch succeeds. On failure the old list stays and the
        // message goes to LastError.
        try
        {
            var servers = await Api.GetAsync<List<Server>>("/api/v1/servers");
            Servers.Clear();
            foreach (var s in servers) Servers.Add(s);
            ServersChanged?.Invoke();
        }
        catch (Exception e) { SetError(e); }
    }

    /// <summary>
    /// Also re-run by HandleWsMessage for channel and category changes, which reloads the detail,
    /// the conversations and the sorted channel list. DM state is reset because conversations are
    /// scoped to the selected server.
    /// </summary>
    public async Task SelectServerAsync(Server server)
    {
        try
        {
            var targetId = server.Id;
            CurrentServerSummary = server; // set first so unread badges key correctly
            var detail = await Api.GetAsync<ServerDetail>($"/api/v1/servers/{targetId}");
            // If another SelectServerAsync started during the fetch, this result is discarded and
            // the newer call fills in the state.
            if (CurrentServerSummary?.Id != targetId) return; // user moved on while loading
            CurrentServer = detail;
            ActiveConversationId = null;
            DmMessages.Clear();
            await LoadConversationsAsync(targetId);
            Channels.Clear();
            // A null channel list is treated as empty. Sorting is by Position, then by Name:
            // positions 0,0,1 with names "b","a","c" give "a","b","c".
            foreach (var c in (CurrentServer.Channels ?? new List<Channel>()).OrderBy(c => c.Position).ThenBy(c => c.Name))
                Channels.Add(c);
            ChannelsChanged?.Invoke();
        }
        catch (Exception e) { SetError(e); }
    }

    public async Task SelectChannelAsync(Channel channel)
    {
        // Opening a channel leaves any DM view and closes any open thread, so replies and DM
        // history from the previous view don't stay on screen.
        ActiveConversationId = null;
        CloseThread();
        CurrentChannel = channel;
        // The indexer creates the entry if the channel had none, so badges read 0 and false
        // afterwards.
        Unread[channel.Id] = 0;
        MentionUnread[channel.Id] = false;
        ChannelsChanged?.Invoke();

        // Messages are cleared and MessagesChanged is raised before the fetch, so the view shows
        // an empty channel while loading rather than the previous channel's history.
        Messages.Clear();
        MessagesChanged?.Invoke();
        try
        {
            var msgs = await Api.GetAsync<List<Message>>($"/api/v1/channels/{channel.Id}/messages");
            // Returning here exits the whole method, so a stale call also skips the channel
            // subscription and the voice roster refresh below. A failed fetch still reaches them.
            if (CurrentChannel?.Id != channel.Id) return; // user moved on while loading
            foreach (var m in msgs.OrderBy(m => m.CreatedAt)) Messages.Add(MessageVm.From(m));
            MessagesChanged?.Invoke();
        }
        catch (Exception e) { SetError(e); }

        // Does nothing while disconnected; the connect handler sends the view for CurrentChannel
        // once the socket is up.
        await SubscribeChannelAsync(channel.Id);
        // Voice participants aren't broadcast live over ws (only the actual
        // join/leave events are). Pull the current roster once on open so you
        // can see who's already there without joining first.
        if (string.Equals(channel.Type, "voice", StringComparison.OrdinalIgnoreCase))
            await RefreshVoiceParticipantsAsync(channel.Id);
    }

    public Task RefreshProfileAsync() => Auth.RefreshProfileAsync();

    /// <summary>
    /// Exceptions from the PUT reach the caller. The profile is refreshed before the status is set,
    /// so the session holds the new display name, and ChannelsChanged lets member lists repaint.
    /// </summary>
    public async Task UpdateProfileAsync(string displayName, string status)
    {
        await Api.PutAsync("/api/v1/users/me", new { display_name = displayName });
        await Auth.RefreshProfileAsync();
        await SetStatusAsync(status);
        ChannelsChanged?.Invoke();
    }

    /// <summary>
    /// Upload errors reach the caller. The returned URL is null if the response has no avatar_url.
    /// </summary>
    public async Task<string?> UploadAvatarAsync(Stream stream, string fileName, string contentType)
    {
        // The field has to be named "avatar" in the multipart body.
        var result = await Api.UploadAsync<AvatarUploadResult>(
            "/api/v1/users/me/avatar", stream, fileName, contentType, "avatar");
        await Auth.RefreshProfileAsync();
        return result.AvatarUrl;
    }

    /// <summary>
    /// These thin wrappers let exceptions reach the caller, unlike the loaders, which record or log
    /// them.
    /// </summary>
    public async Task<List<Group>> GetGroupsAsync(string serverId)
        => await Api.GetAsync<List<Group>>($"/api/v1/servers/{serverId}/groups");
    public async Task<Group> CreateGroupAsync(string serverId, string name, string color)
        => await Api.PostAsync<Group>($"/api/v1/servers/{serverId}/groups", new { name, color });
    /// <summary>
    /// With a name, both fields are sent, even if color is null. With a null name, only color is
    /// sent.
    /// </summary>
    public async Task<Group> UpdateGroupAsync(string serverId, string groupId, string? name, string? color)
        => await Api.PatchAsync<Group>($"/api/v1/servers/{serverId}/groups/{groupId}", name != null ? new { name, color } : new { color });
    public Task DeleteGroupAsync(string serverId, string groupId)
        => Api.DeleteAsync($"/api/v1/servers/{serverId}/groups/{groupId}");
    public async Task<List<string>> GetGroupMembersAsync(string serverId, string groupId)
        => await Api.GetAsync<List<string>>($"/api/v1/servers/{serverId}/groups/{groupId}/members");
    public Task AddGroupMemberAsync(string serverId, string groupId, string userId)
        => Api.PostAsync($"/api/v1/servers/{serverId}/groups/{groupId}/members", new { user_id = userId });
    public Task RemoveGroupMemberAsync(string serverId, string groupId, string userId)
        => Api.DeleteAsync($"/api/v1/servers/{serverId}/groups/{groupId}/members/{userId}");
    public Task MoveChannelAsync(string serverId, string channelId, string? categoryId, int position)
        => Api.PatchAsync($"/api/v1/servers/{serverId}/channels/{channelId}/move", new { category_id = categoryId, position });
    public Task UpdateCategoryPositionAsync(string serverId, string categoryId, int position)
        => Api.PatchAsync($"/api/v1/servers/{serverId}/categories/{categoryId}", new { position });

    public async Task<Channel> CreateChannelAsync(string serverId, string name, string type, string? categoryId)
        => await Api.PostAsync<Channel>($"/api/v1/servers/{serverId}/channels", new { name, type, category_id = categoryId });
    public Task DeleteChannelAsync(string serverId, string channelId)
        => Api.DeleteAsync($"/api/v1/servers/{serverId}/channels/{channelId}");

    public async Task<ChannelCategory> CreateCategoryAsync(string serverId, string name)
        => await Api.PostAsync<ChannelCategory>($"/api/v1/servers/{serverId}/categories", new { name });
    public async Task<ChannelCategory> RenameCategoryAsync(string serverId, string categoryId, string name)
        => await Api.PatchAsync<ChannelCategory>($"/api/v1/servers/{serverId}/categories/{categoryId}", new { name });
    public Task DeleteCategoryAsync(string serverId, string categoryId)
        => Api.DeleteAsync($"/api/v1/servers/{serverId}/categories/{categoryId}");

    public async Task<List<Group>> GetUserGroupsAsync(string serverId, string userId)
        => await Api.GetAsync<List<Group>>($"/api/v1/servers/{serverId}/members/{userId}/groups");
    public async Task<List<AccessPrincipal>> GetChannelAccessAsync(string serverId, string channelId)
        => await Api.GetAsync<List<AccessPrincipal>>($"/api/v1/servers/{serverId}/channels/{channelId}/access");
    public Task SetChannelAccessAsync(string serverId, string channelId, List<AccessPrincipal> principals)
        => Api.PutAsync($"/api/v1/servers/{serverId}/channels/{channelId}/access", new { principals });

    /// <summary>
    /// Requires a selected server; with none, the null-forgiving dereference throws.
    /// </summary>
    public async Task<Invite> CreateInviteAsync(string? expiresAt)
        => await Api.PostAsync<Invite>($"/api/v1/servers/{CurrentServerSummary!.Id}/invites", new { expires_at = expiresAt });

    /// <summary>
    /// The server list is reloaded so Servers includes the new entry. The returned value is the
    /// POST result, not an element of Servers.
    /// </summary>
    public async Task<Server> CreateServerAsync(string name)
    {
        var server = await Api.PostAsync<Server>("/api/v1/servers", new { name });
        await LoadServersAsync();
        return server;
    }

    // ---------- direct messages ----------

    public async Task LoadConversationsAsync(string? serverId = null)
    {
        // With no serverId, the request is unfiltered. Failures are only logged, not written to
        // LastError, and the fetch happens before Clear, so a failure leaves the list unchanged.
        try
        {
            var path = "/api/v1/dm";
            // DMs are per-server. Pass server_id so we don't leak
            // DMs from a different server into the current view.
            if (!string.IsNullOrWhiteSpace(serverId))
                path += "?server_id=" + Uri.EscapeDataString(serverId);
            var list = await Api.GetAsync<List<DMConversation>>(path);
            Conversations.Clear();
            foreach (var c in list) Conversations.Add(c);
            DmsChanged?.Invoke();
        }
        catch (Exception e) { AppLog.Write($"dm list failed: {e.Message}"); }
    }

    /// <summary>
    /// The POST result is matched against Conversations by id. An unseen conversation is put at the
    /// top, opened, and then the socket is restarted so realtime events for it can arrive. History
    /// loads before the restart.
    /// </summary>
    public async Task OpenDmAsync(string userId)
    {
        try
        {
            var serverId = CurrentServerSummary?.Id;
            if (serverId == null) return; // can't start a DM without a server context
            var conv = await Api.PostAsync<DMConversation>("/api/v1/dm", new { user_id = userId, server_id = serverId });
            var isNew = Conversations.All(c => c.Id != conv.Id);
            if (isNew) { Conversations.Insert(0, conv); DmsChanged?.Invoke(); }
            await SelectConversationAsync(conv);
            if (isNew) await RestartWsAsync();
        }
        catch (Exception e) { AppLog.Write($"open dm failed: {e.Message}"); }
    }

    public async Task SelectConversationAsync(DMConversation conv)
    {
        // Set before the fetch so it can serve as the stale-result marker checked below.
        ActiveConversationId = conv.Id;
        DmUnread[conv.Id] = 0;
        DmMessages.Clear();
        DmsChanged?.Invoke();
        try
        {
            var msgs = await Api.GetAsync<List<DMMessage>>($"/api/v1/dm/{conv.Id}/messages");
            if (ActiveConversationId != conv.Id) return; // user moved on while loading
            // Messages are added in the order the server returns them, without sorting. No
            // DmsChanged is raised here; the collection's own notifications carry the rows.
            foreach (var m in msgs) DmMessages.Add(MessageVm.FromDm(m));
        }
        catch (Exception e) { AppLog.Write($"dm history failed: {e.Message}"); }
    }

    public async Task SendDmAsync(string text, UploadedFile? attachment = null, string? html = null)
    {
        // The conversation id is captured before the await, so the message goes to the
        // conversation that was open when sending began.
        var convId = ActiveConversationId;
        if (convId == null) return;
        if (string.IsNullOrWhiteSpace(text) && attachment is null) return;
        // When no rich HTML is given, the text is converted through ToHtml, as channel sends do.
        var finalHtml = string.IsNullOrWhiteSpace(html) ? (string.IsNullOrWhiteSpace(text) ? text : MessageVm.ToHtml(text)) : html;
        object payload = attachment is not null
            ? new { content_html = finalHtml, attachment_url = attachment.Url, attachment_filename = attachment.Filename, attachment_content_type = attachment.ContentType }
            : new { content_html = finalHtml };
        try
        {
            // The server echoes the created DM back and its realtime event may
            // arrive before we get here — dedupe against both so we never add
            // the message twice.
            var created = await Api.PostAsync<DMMessage>($"/api/v1/dm/{convId}/messages", payload);
            // A response without an id adds nothing locally; the dm.new event then supplies the
            // row.
            if (!string.IsNullOrEmpty(created?.Id) && DmMessages.All(m => m.Id != created.Id))
            {
                DmMessages.Add(MessageVm.FromDm(created));
                DmsChanged?.Invoke();
            }
        }
        catch (Exception e) { AppLog.Write($"dm send failed: {e.Message}"); }
    }

    // ---------- threads ----------

    public async Task OpenThreadAsync(MessageVm parent)
    {
        // ThreadChanged is raised once after clearing and again after loading, including when the
        // load fails.
        ActiveThreadParentId = parent.Id;
        ThreadMessages.Clear();
        ThreadChanged?.Invoke();
        try
        {
            var list = await Api.GetAsync<List<Message>>($"/api/v1/messages/{parent.Id}/thread");
            // Closing the thread or opening another one during the fetch sets a different parent
            // id, so these results are dropped.
            if (ActiveThreadParentId != parent.Id) return; // another thread was opened or it was closed
            foreach (var m in list) ThreadMessages.Add(MessageVm.From(m));
        }
        catch (Exception e) { AppLog.Write($"thread load failed: {e.Message}"); }
        ThreadChanged?.Invoke();
    }

    public void CloseThread()
    {
        ActiveThreadParentId = null;
        ThreadMessages.Clear();
        ThreadChanged?.Invoke();
    }

    public async Task SendThreadReplyAsync(string text, string? html = null)
    {
        var channel = CurrentChannel;
        var parentId = ActiveThreadParentId;
        // Needs an open channel, an open thread and non-blank text; unlike channel sends, an
        // attachment alone is not accepted.
        if (channel is null || parentId is null || string.IsNullOrWhiteSpace(text)) return;
        var contentHtml = string.IsNullOrWhiteSpace(html) ? MessageVm.ToHtml(text) : html;
        try
        {
            // Awaited, so the pending entry below is added only if the send did not throw.
            await Ws.SendAsync("message.send", new
            {
                channel_id = channel.Id,
                content_html = contentHtml,
                thread_parent_id = parentId,
            });
            // Shows the display name, then the username, then "You".
            var name = !string.IsNullOrWhiteSpace(Auth.Session?.DisplayName) ? Auth.Session!.DisplayName! : Auth.Session?.Username ?? "You";
            var pending = MessageVm.Pending(channel!.Id, text.Trim(), name, Auth.Session?.UserId ?? "",
                DateTime.Now.ToString("HH:mm"));
            pending.Html = contentHtml;
            ThreadMessages.Add(pending);
            ThreadChanged?.Invoke();
            // thread.new replaces this entry when the echo matches; otherwise it is removed after
            // 12 seconds.
            _ = RemovePendingLaterAsync(pending, ThreadMessages);
        }
        catch (Exception e) { AppLog.Write($"thread send failed: {e.Message}"); }
    }

    /// <summary>
    /// The edit is rebuilt from plain text through ToHtml. Nothing changes locally; the row changes
    /// when message.updated or thread.updated arrives.
    /// </summary>
    public async Task EditMessageAsync(MessageVm message, string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        try { await Ws.SendAsync("message.edit", new { message_id = message.Id, content_html = MessageVm.ToHtml(text) }); }
        catch (Exception e) { AppLog.Write($"edit failed: {e.Message}"); }
    }

    public async Task DeleteMessageAsync(MessageVm message)
    {
        // The local row is removed only when message.deleted arrives.
        try { await Ws.SendAsync("message.delete", new { message_id = message.Id, channel_id = message.ChannelId }); }
        catch (Exception e) { AppLog.Write($"delete failed: {e.Message}"); }
    }

    /// <summary>Set presence. "hidden" is shown as offline in our own member entry.</summary>
    public async Task SetStatusAsync(string status)
    {
        // The session and the user's own member entry are updated before any network call, so the
        // UI changes at once. For example, "hidden" is shown as "offline" and "dnd" stays "dnd".
        if (Auth.Session is { } session)
        {
            session.ManualStatus = status;
            var me = CurrentServer?.Members.FirstOrDefault(m => m.UserId == Auth.Session!.UserId);
            if (me is not null) me.Status = status == "hidden" ? "offline" : status;
            ChannelsChanged?.Invoke();
        }
        // Errors from Auth reach the caller. The socket broadcast that follows is skipped while
        // disconnected and its errors are swallowed.
        await Auth.SetStatusAsync(status);
        if (Ws.IsConnected)
            try { await Ws.SendAsync("presence.update", new { status }); } catch { }
    }

    public async Task SendReactionAsync(MessageVm message, string emoji)
    {
        // Acts as a toggle: if the user already has this emoji on the message, a remove is sent,
        // otherwise an add. Counts change only when reaction.updated arrives.
        var mine = message.Reactions.Any(r => r.Emoji == emoji && r.HasMine);
        try { await Ws.SendAsync(mine ? "reaction.remove" : "reaction.add", new { message_id = message.Id, emoji = emoji }); }
        catch (Exception e) { AppLog.Write($"reaction failed: {e.Message}"); }
    }

    public async Task SendDmTypingAsync()
    {
        var convId = ActiveConversationId;
        // Silently does nothing without an open conversation or a connection.
        if (convId == null || !Ws.IsConnected) return;
        try { await Ws.SendAsync("dm.typing.start", new { conversation_id = convId }); } catch { }
    }

    /// <summary>Pull the current participant roster for a voice channel via
    /// REST.</summary>
    public async Task RefreshVoiceParticipantsAsync(string channelId)
    {
        try
        {
            var ids = await Api.GetAsync<List<string>>($"/api/v1/channels/{channelId}/participants");
            // The roster replaces the previous set. On failure the old set stays, but both events
            // are still raised.
            VoiceUsers[channelId] = new HashSet<string>(ids);
        }
        catch { }
        VoiceChanged?.Invoke();
        ChannelsChanged?.Invoke();
    }

    /// <summary>Tell the server which channel this client is viewing.</summary>
    private async Task SubscribeChannelAsync(string channelId)
    {
        if (!Ws.IsConnected) return;
        try { await Ws.SendAsync("channel.view", new { channel_id = channelId }); } catch { }
    }

    /// <summary>
    /// Sends synchronously through TrySend and returns false when there is no channel, nothing to
    /// send, or the socket did not accept it. In every one of those cases no pending entry is
    /// added.
    /// </summary>
    public bool SendMessage(string text, UploadedFile? attachment = null, string? html = null)
    {
        var channel = CurrentChannel;
        if (channel is null) return false;
        if (string.IsNullOrWhiteSpace(text) && attachment is null) return false;

        // Blank text gives empty content even when html is passed. Example: an attachment with
        // text " " sends content_html "".
        var content = string.IsNullOrWhiteSpace(text) ? "" :
            (string.IsNullOrWhiteSpace(html) ? MessageVm.ToHtml(text) : html);
        object payload = attachment is not null
            ? new { channel_id = channel.Id, content_html = content,
                    attachment_url = attachment.Url, attachment_filename = attachment.Filename, attachment_content_type = attachment.ContentType }
            : new { channel_id = channel.Id, content_html = content };
        var sent = Ws.TrySend("message.send", payload);
        AppLog.Write($"send message channel={channel.Id} sent={sent}");
        if (!sent) return false;

        var displayName = !string.IsNullOrWhiteSpace(Auth.Session?.DisplayName) ? Auth.Session!.DisplayName! : Auth.Session?.Username ?? "You";
        // The pending entry holds the trimmed plain text. HandleWsMessage matches it to the echo
        // by comparing bodies, so a change to how the text is built here affects that match.
        var pending = MessageVm.Pending(channel.Id, text.Trim(), displayName, Auth.Session?.UserId ?? "",
            DateTime.Now.ToString("HH:mm"));
        pending.Html = content;
        Messages.Add(pending);
        MessagesChanged?.Invoke();
        // Removes the entry after 12 seconds if no echo replaced it first.
        _ = RemovePendingLaterAsync(pending);
        return true;
    }

    public async Task SendTypingAsync()
    {
        if (CurrentChannel is null || !Ws.IsConnected) return;
        try { await Ws.SendAsync("typing.start", new { channel_id = CurrentChannel.Id }); } catch { }
    }

    private async Task SendPresenceAsync()
    {
        // Skipped while disconnected. The connect handler calls this on each connect, so the
        // status is sent once the socket is up.
        if (!Ws.IsConnected) return;
        // Don't overwrite the manually chosen status with "online" on connect; incognito stays hidden.
        var status = Auth.Session?.ManualStatus ?? "online";
        try
        {
            await Ws.SendAsync("presence.update", new { status });
            // Optimistic: reflect status in our own member entry (hidden renders as offline).
            if (CurrentServer is not null && Auth.Session is not null)
            {
                var me = CurrentServer.Members.FirstOrDefault(m => m.UserId == Auth.Session.UserId);
                if (me is not null)
                {
                    me.Status = status == "hidden" ? "offline" : status;
                    ChannelsChanged?.Invoke();
                }
            }
        }
        catch { }
    }

    // ---------- voice ----------

    public Task JoinVoiceAsync(Channel channel)
        => Voice.JoinAsync(channel.Id, new MediaSettings(
            AppSettings.AudioInputId, AppSettings.AudioOutputId, AppSettings.VideoInputId,
            AppSettings.VideoFps, AppSettings.VideoCodec));

    /// <summary>
    /// A null processId is passed through to the voice service unchanged.
    /// </summary>
    public Task<VideoSource> PublishScreenVideoAsync(int width, int height, int? processId = null)
        => Voice.PublishScreenVideoAsync(width, height, processId);

    public Task StopScreenShareAsync() => Voice.StopScreenShareAsync();

    public Task LeaveVoiceAsync() => Voice.LeaveAsync();

    public void SetMuted(bool muted) => Voice.IsMuted = muted;
    public void SetDeafened(bool deafened) => Voice.IsDeafened = deafened;

    // ---------- realtime event routing ----------

    private void HandleWsMessage(string type, JsonElement d)
    {
        // Each event is parsed inside one try, so a bad payload is logged and later events still
        // run. Types not listed are ignored.
        try
        {
            switch (type)
            {
                case "message.new":
                {
                    var msg = JsonSerializer.Deserialize<Core.Message>(d, JsonOpts);
                    if (msg == null) break;
                    // Only the open channel's list is changed; any other channel gets an unread
                    // count and possibly a notification.
                    if (msg.ChannelId == CurrentChannel?.Id)
                    {
                        var vm = MessageVm.From(msg);
                        // Replace our optimistic pending entry (same author+body) in place.
                        if (msg.Author.Id == Auth.Session?.UserId)
                        {
                            // The pending body is trimmed plain text, so it is converted to HTML
                            // and back to text before being compared with the echo's body.
                            // FirstOrDefault takes the earliest match, so sending "hi" twice
                            // replaces the older pending row first.
                            var pending = Messages.FirstOrDefault(m => m.Id.StartsWith("pending-", StringComparison.Ordinal)
                                                                       && MessageVm.HtmlToText(MessageVm.ToHtml(m.Body)) == vm.Body);
                            if (pending != null)
                            {
                                var pIdx = Messages.IndexOf(pending);
                                if (pIdx >= 0) { Messages[pIdx] = vm; MessagesChanged?.Invoke(); break; }
                            }
                        }
                        // The id check keeps a message that is already listed from being added a
                        // second time.
                        if (Messages.All(m => m.Id != vm.Id)) Messages.Add(vm);
                        MessagesChanged?.Invoke();
                    }
                    else
                    {
                        // Example: three messages to channel X while another is open make
                        // Unread["X"] 3. The user's own messages sent from elsewhere are counted
                        // too, but they raise no notification.
                        Unread[msg.ChannelId] = Unread.GetValueOrDefault(msg.ChannelId) + 1;
                        var me = Auth.Session?.UserId;
                        if (me != null && msg.MentionedUserIds.Contains(me)) MentionUnread[msg.ChannelId] = true;
                        ChannelsChanged?.Invoke();
                        if (msg.Author.Id != Auth.Session?.UserId)
                        {
                            var chName = Channels.FirstOrDefault(c => c.Id == msg.ChannelId)?.Name ?? "channel";
                            Notifications.Show(
                                $"{(string.IsNullOrWhiteSpace(msg.Author.DisplayName) ? msg.Author.Username : msg.Author.DisplayName)} in #{chName}",
                                MessageVm.HtmlToText(msg.Content));
                        }
                    }
                    break;
                }
                case "message.updated":
                {
                    var upd = JsonSerializer.Deserialize<Core.Message>(d, JsonOpts);
                    // ReplaceMessage ignores edits for channels other than the open one.
                    if (upd != null) ReplaceMessage(upd);
                    break;
                }
                case "message.deleted":
                {
                    var evt = JsonSerializer.Deserialize<MessageDeletedEvent>(d, JsonOpts);
                    if (evt != null)
                    {
                        // Only channel messages are searched. MessagesChanged is raised even when
                        // no row matched.
                        var vm = Messages.FirstOrDefault(m => m.Id == evt.MessageId);
                        if (vm != null) Messages.Remove(vm);
                        MessagesChanged?.Invoke();
                    }
                    break;
                }
                case "typing":
                    var t = JsonSerializer.Deserialize<TypingEvent>(d, JsonOpts);
                    // Only typing in the open channel by someone else is shown.
                    if (t != null && t.ChannelId == CurrentChannel?.Id && t.UserId != Auth.Session?.UserId)
                    {
                        TypingUsers.Add(t.Username);
                        TypingChanged?.Invoke();
                        _ = ClearTypingLater(t.Username);
                    }
                    break;
                case "presence":
                    var p = JsonSerializer.Deserialize<PresenceEvent>(d, JsonOpts);
                    // Only members of the server whose detail is loaded are updated; the event is
                    // dropped when none is loaded.
                    if (p != null && CurrentServer != null)
                    {
                        var member = CurrentServer.Members.FirstOrDefault(m => m.UserId == p.UserId);
                        if (member != null) member.Status = p.Status;
                        ChannelsChanged?.Invoke();
                    }
                    break;
                case "voice.joined":
                    var vj = JsonSerializer.Deserialize<VoiceEvent>(d, JsonOpts);
                    if (vj != null)
                    {
                        // The set is created on the first join for a channel. A repeated join for
                        // the same user adds nothing, because it is a HashSet.
                        if (!VoiceUsers.TryGetValue(vj.ChannelId, out var set)) VoiceUsers[vj.ChannelId] = set = new HashSet<string>();
                        set.Add(vj.UserId);
                        VoiceChanged?.Invoke(); ChannelsChanged?.Invoke();
                    }
                    break;
                case "voice.left":
                    var vl = JsonSerializer.Deserialize<VoiceEvent>(d, JsonOpts);
                    if (vl != null)
                    {
                        // A leave for a channel with no set is ignored, and an emptied set stays
                        // in the dictionary.
                        if (VoiceUsers.TryGetValue(vl.ChannelId, out var set)) set.Remove(vl.UserId);
                        VoiceChanged?.Invoke(); ChannelsChanged?.Invoke();
                    }
                    break;
                case "channel.deleted":
                case "category.created":
                case "category.updated":
                case "category.deleted":
                case "channel.moved":
                    // Any structural change reloads the whole current server, fire-and-forget,
                    // which also resets the DM view.
                    if (CurrentServerSummary != null) _ = SelectServerAsync(CurrentServerSummary);
                    break;
                case "thread.new":
                {
                    var msg = JsonSerializer.Deserialize<Core.Message>(d, JsonOpts);
                    if (msg == null || ActiveThreadParentId == null) break;
                    // The event is accepted for a reply to the open thread or for the parent
                    // message itself.
                    if (msg.ParentId != ActiveThreadParentId && msg.Id != ActiveThreadParentId) break;
                    var threadVm = MessageVm.From(msg);
                    if (msg.Author.Id == Auth.Session?.UserId)
                    {
                        var pending = ThreadMessages.FirstOrDefault(m => m.Id.StartsWith("pending-", StringComparison.Ordinal)
                                                                         && MessageVm.HtmlToText(MessageVm.ToHtml(m.Body)) == threadVm.Body);
                        if (pending != null)
                        {
                            var idx = ThreadMessages.IndexOf(pending);
                            if (idx >= 0) { ThreadMessages[idx] = threadVm; ThreadChanged?.Invoke(); break; }
                        }
                    }
                    if (ThreadMessages.All(m => m.Id != threadVm.Id)) ThreadMessages.Add(threadVm);
                    ThreadChanged?.Invoke();
                    break;
                }
                case "thread.updated":
                {
                    // Edit of an existing thread reply — swap it in place.
                    var upd = JsonSerializer.Deserialize<Core.Message>(d, JsonOpts);
                    // Only a reply already shown in the open thread is replaced; others are
                    // dropped without an event.
                    if (upd == null || ActiveThreadParentId == null) break;
                    for (var i = 0; i < ThreadMessages.Count; i++)
                    {
                        if (ThreadMessages[i].Id == upd.Id)
                        {
                            ThreadMessages[i] = MessageVm.From(upd);
                            ThreadChanged?.Invoke();
                            break;
                        }
                    }
                    break;
                }
                case "dm.new":
                {
                    var msg = JsonSerializer.Deserialize<DMMessage>(d, JsonOpts);
                    if (msg == null) break;
                    var conv = Conversations.FirstOrDefault(c => c.Id == msg.ConversationId);
                    // Keeps the preview current for known conversations. An unknown conversation
                    // still gets an unread count below.
                    if (conv != null) conv.LastMessage = msg;
                    if (msg.ConversationId == ActiveConversationId)
                    {
                        // The id check keeps a message already added by SendDmAsync from appearing
                        // twice.
                        if (DmMessages.All(m => m.Id != msg.Id)) DmMessages.Add(MessageVm.FromDm(msg));
                    }
                    else
                    {
                        // Counts any conversation other than the active one, including the user's
                        // own messages; notifications go only to messages from others.
                        DmUnread[msg.ConversationId] = DmUnread.GetValueOrDefault(msg.ConversationId) + 1;
                        if (msg.Author.Id != Auth.Session?.UserId)
                        {
                            var who = string.IsNullOrWhiteSpace(msg.Author.DisplayName) ? msg.Author.Username : msg.Author.DisplayName;
                            Notifications.Show("DM from " + who, MessageVm.HtmlToText(msg.Content));
                        }
                    }
                    DmsChanged?.Invoke();
                    break;
                }
                case "dm.updated":
                {
                    var upd = JsonSerializer.Deserialize<DMMessage>(d, JsonOpts);
                    // Edits are applied only to the open conversation; other conversations are not
                    // touched.
                    if (upd == null || upd.ConversationId != ActiveConversationId) break;
                    for (var i = 0; i < DmMessages.Count; i++)
                        if (DmMessages[i].Id == upd.Id) { DmMessages[i] = MessageVm.FromDm(upd); break; }
                    DmsChanged?.Invoke();
                    break;
                }
                case "reaction.updated":
                {
                    var evt = JsonSerializer.Deserialize<ReactionUpdatedEvent>(d, JsonOpts);
                    if (evt == null) break;
                    // Only channel messages are searched, so thread and DM rows never get reaction
                    // updates from this event.
                    var vm = Messages.FirstOrDefault(m => m.Id == evt.MessageId);
                    vm?.ApplyReactions(evt.Reactions);
                    MessagesChanged?.Invoke();
                    break;
                }
                case "error":
                    var err = JsonSerializer.Deserialize<ErrorEvent>(d, JsonOpts);
                    // Overwrites any earlier error.
                    if (err != null) LastError = $"{err.Code}: {err.Message}";
                    break;
            }
        }
        catch (Exception e) { AppLog.Write($"ws handler failed for {type}: {e}"); }
    }

    /// <summary>
    /// The 12-second delay covers sends whose echo never arrives. With no target given, channel
    /// Messages is used.
    /// </summary>
    private async Task RemovePendingLaterAsync(MessageVm pending, System.Collections.ObjectModel.ObservableCollection<MessageVm>? target = null)
    {
        await Task.Delay(TimeSpan.FromSeconds(12));
        var col = target ?? Messages;
        if (col.Contains(pending)) col.Remove(pending);
    }

    private void ReplaceMessage(Core.Message msg)
    {
        // Edits for other channels and unknown ids change nothing and raise no event.
        if (msg.ChannelId != CurrentChannel?.Id) return;
        for (var i = 0; i < Messages.Count; i++)
        {
            if (Messages[i].Id == msg.Id)
            {
                Messages[i] = MessageVm.From(msg);
                MessagesChanged?.Invoke();
                return;
            }
        }
    }

    private async Task ClearTypingLater(string username)
    {
        // Each typing event schedules its own removal, so a name goes 4 seconds after the earliest
        // of those events, even if a newer event arrived since.
        await Task.Delay(TimeSpan.FromSeconds(4));
        TypingUsers.Remove(username);
        TypingChanged?.Invoke();
    }

    private void SetError(Exception ex)
    {
        // The message goes to LastError for the UI, and the full exception, with its stack, goes
        // to the log.
        LastError = ex is ApiException api ? api.Message : ex.Message;
        AppLog.Write($"error: {ex}");
    }

    /// <summary>Avatar-upload response shape.</summary>
    private sealed class AvatarUploadResult
    {
        /// <summary>
        /// Binds the response's avatar_url field.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("avatar_url")]
        public string? AvatarUrl { get; set; }
    }
}
