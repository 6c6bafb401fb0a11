/*
 * Connects to one room through FfiClient and mirrors its remote participants from the engine's
 * events. ConnectAsync subscribes OnEvent before sending the request. OnEvent builds the room
 * handle and the local and remote participants from the connect callback, then applies participant
 * and track events for this room only and raises the public events. DisconnectAsync sends the
 * disconnect request and, whether that succeeds or throws, unsubscribes and disposes every handle
 * the room took.
 */
using SelvaTo.Proto;
using SelvaTo.Rtc.Internal;

namespace SelvaTo.Rtc;

/// <summary>What RoomOptions the engine connects with.</summary>
public sealed class RoomOptions
{
    /// <summary>Subscribe to every track the others publish, as soon as they do.</summary>
    public bool AutoSubscribe { get; set; } = true;
}

/// <summary>A subscribed or unsubscribed remote track, with its publication and publisher.</summary>
public sealed class TrackEventArgs(RemoteTrack track, RemoteTrackPublication publication, RemoteParticipant participant) : EventArgs
{
    public RemoteTrack Track { get; } = track;
    public RemoteTrackPublication Publication { get; } = publication;
    public RemoteParticipant Participant { get; } = participant;
}

/// <summary>
/// One connection to a room. Events are raised on the engine's event thread, in the order the
/// engine sends them.
/// </summary>
public sealed class Room
{
    /// <summary>
    /// Keyed by identity, not sid, because the track events name the participant by identity and
    /// ParticipantDisconnected carries the identity itself.
    /// </summary>
    private readonly Dictionary<string, RemoteParticipant> _remote = new();
    /// <summary>
    /// Null until OnEvent sees the connect callback, and null again after DisconnectAsync;
    /// IsConnected reads it.
    /// </summary>
    private FfiHandle? _handle;
    /// <summary>
    /// Lets OnEvent pick this room's connect callback out of all the callbacks the client raises.
    /// </summary>
    private ulong _connectId;

    public event EventHandler<RemoteParticipant>? ParticipantConnected;
    public event EventHandler<RemoteParticipant>? ParticipantDisconnected;
    public event EventHandler<TrackEventArgs>? TrackSubscribed;
    public event EventHandler<TrackEventArgs>? TrackUnsubscribed;

    /// <summary>Set once ConnectAsync has succeeded.</summary>
    public LocalParticipant LocalParticipant { get; private set; } = null!;
    public IReadOnlyDictionary<string, RemoteParticipant> RemoteParticipants => _remote;
    public bool IsConnected => _handle != null;

    public async Task ConnectAsync(string url, string token, RoomOptions options)
    {
        if (_handle != null) throw new InvalidOperationException("Already connected");
        var client = FfiClient.Instance;
        _connectId = client.NextAsyncId();
        // Listening starts before the request, so the room's own events after the connect
        // callback are all seen.
        client.EventReceived += OnEvent;
        try
        {
            // FfiClient raises EventReceived before it completes the pending request, so _handle
            // and LocalParticipant are already set when this await resumes.
            await client.RequestAsync(new FfiRequest
            {
                Connect = new ConnectRequest
                {
                    RequestAsyncId = _connectId, Url = url, Token = token,
                    Options = new Proto.RoomOptions { AutoSubscribe = options.AutoSubscribe },
                },
            }, _connectId);
        }
        catch
        {
            // Unsubscribed again, so a Room whose connect failed stops receiving every client
            // event.
            client.EventReceived -= OnEvent;
            throw;
        }
    }

    public async Task DisconnectAsync()
    {
        // Copied to a local so the finally block disposes the handle it disconnected after
        // clearing _handle.
        var handle = _handle;
        // Does nothing when the room was never connected or is already disconnected.
        if (handle == null) return;
        var client = FfiClient.Instance;
        var id = client.NextAsyncId();
        try
        {
            await client.RequestAsync(new FfiRequest { Disconnect = new DisconnectRequest { RequestAsyncId = id, RoomHandle = handle.HandleId } }, id);
        }
        finally
        {
            // Runs even when the request throws, so the room always ends up disconnected on this
            // side.
            client.EventReceived -= OnEvent;
            _handle = null;
            handle.Dispose();
            LocalParticipant?.Handle.Dispose();
            // Releasing a remote participant also disposes its publications' track handles.
            foreach (var p in _remote.Values) p.Release();
            _remote.Clear();
        }
    }

    private void OnEvent(object? sender, FfiEvent e)
    {
        // The connect callback is taken here, on the event thread, so the room is set up before
        // the engine's next event for it.
        if (e.MessageCase == FfiEvent.MessageOneofCase.Callback && e.Callback.AsyncId == _connectId && e.Callback.Connect is { } c)
        {
            _handle = FfiHandle.FromId(c.Room.Id);
            LocalParticipant = new LocalParticipant(c.LocalParticipant);
            // Participants already in the room are added without ParticipantConnected being
            // raised.
            foreach (var p in c.Participants) _remote[p.Info.Identity] = new RemoteParticipant(p);
            return;
        }
        // Events for other rooms, and any room event before connect or after disconnect, are
        // ignored.
        if (e.MessageCase != FfiEvent.MessageOneofCase.RoomEvent || _handle == null || e.RoomEvent.RoomHandle != _handle.HandleId) return;
        var ev = e.RoomEvent;
        switch (ev.MessageCase)
        {
            case RoomEvent.MessageOneofCase.ParticipantConnected:
            {
                var p = new RemoteParticipant(ev.ParticipantConnected);
                _remote[p.Identity] = p;
                ParticipantConnected?.Invoke(this, p);
                break;
            }
            case RoomEvent.MessageOneofCase.ParticipantDisconnected:
                // An unknown identity raises nothing. Handles are released before the event, so
                // handlers should not use the participant's handle or its track handles.
                if (_remote.Remove(ev.ParticipantDisconnected, out var gone))
                {
                    gone.Release();
                    ParticipantDisconnected?.Invoke(this, gone);
                }
                break;
            case RoomEvent.MessageOneofCase.TrackSubscribed:
            {
                // A track from a participant who is not in the map is ignored.
                if (!_remote.TryGetValue(ev.TrackSubscribed.ParticipantIdentity, out var p)) break;
                var owned = ev.TrackSubscribed.Track;
                // Any kind other than audio is treated as video.
                RemoteTrack track = owned.Info.Kind == TrackKind.KindAudio ? new RemoteAudioTrack(owned) : new RemoteVideoTrack(owned);
                var publication = new RemoteTrackPublication(owned.Info, track);
                // Keyed by publication sid, which TrackUnsubscribed names as TrackSid.
                p.Publications[publication.Sid] = publication;
                TrackSubscribed?.Invoke(this, new TrackEventArgs(track, publication, p));
                break;
            }
            case RoomEvent.MessageOneofCase.TrackUnsubscribed:
            {
                if (!_remote.TryGetValue(ev.TrackUnsubscribed.ParticipantIdentity, out var p)
                    || !p.Publications.Remove(ev.TrackUnsubscribed.TrackSid, out var publication)) break;
                // Handlers see the track before its handle is disposed on the next line.
                TrackUnsubscribed?.Invoke(this, new TrackEventArgs(publication.Track, publication, p));
                publication.Track.Handle.Dispose();
                break;
            }
        }
    }
}
