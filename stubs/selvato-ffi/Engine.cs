// Stand-in for SelvaTo's native engine and media server: rooms by name, participants who see
// each other, published tracks that the others subscribe to, and captured frames carried to every
// stream opened on a subscribed track.
using System.Runtime.InteropServices;
using Google.Protobuf;
using SelvaTo.Proto;

namespace SelvaToFfi;

public sealed class HandleTable
{
    private readonly Dictionary<ulong, object> _items = new();
    private ulong _next;

    public ulong Add(object item) { lock (_items) { _items[++_next] = item; return _next; } }
    public T Get<T>(ulong id) where T : class
    {
        lock (_items) return _items.GetValueOrDefault(id) as T ?? throw new InvalidOperationException($"invalid handle {id}");
    }
    public object? Remove(ulong id) { lock (_items) return _items.Remove(id, out var item) ? item : null; }
}

public sealed class AudioSourceObj { public uint SampleRate, Channels; }
public sealed class VideoSourceObj { public uint Width, Height; }
public sealed class LocalTrackObj { public string Sid = "", Name = ""; public TrackKind Kind; public object Source = null!; }
public sealed class ParticipantRef(Member member) { public Member Member { get; } = member; }

public sealed class Member
{
    public string Room = "", Sid = "", Identity = "", Name = "";
    public bool AutoSubscribe;
    public ulong RoomHandle;
    public readonly List<Publication> Published = new();
    public readonly List<Subscription> Subscribed = new();
}

public sealed class Publication { public Member Owner = null!; public LocalTrackObj Track = null!; public TrackPublicationInfo Info = null!; public readonly List<Subscription> Subscribers = new(); }
public sealed class Subscription { public Publication Pub = null!; public Member Subscriber = null!; public readonly List<StreamObj> Streams = new(); }
public sealed class StreamObj { public ulong Handle; public Subscription Sub = null!; public uint SampleRate, Channels; public VideoBufferType Format; }

public static class Engine
{
    public static readonly HandleTable Handles = new();
    private static readonly Dictionary<string, List<Member>> Rooms = new();
    private static readonly object Gate = new();
    private static int _sid;

    private static string NewSid(string prefix) => $"{prefix}_{Interlocked.Increment(ref _sid)}";

    public static FfiResponse Handle(FfiRequest r)
    {
        lock (Gate)
        {
            switch (r.MessageCase)
            {
                case FfiRequest.MessageOneofCase.Connect: Connect(r.Connect); return new FfiResponse { Connect = new Empty() };
                case FfiRequest.MessageOneofCase.Disconnect:
                    Leave(Handles.Get<Member>(r.Disconnect.RoomHandle));
                    Callback(r.Disconnect.RequestAsyncId);
                    return new FfiResponse { Disconnect = new Empty() };
                case FfiRequest.MessageOneofCase.NewAudioSource:
                    return new FfiResponse { NewAudioSource = Owned(new AudioSourceObj { SampleRate = r.NewAudioSource.SampleRate, Channels = r.NewAudioSource.NumChannels }) };
                case FfiRequest.MessageOneofCase.NewVideoSource:
                    return new FfiResponse { NewVideoSource = Owned(new VideoSourceObj { Width = r.NewVideoSource.Resolution.Width, Height = r.NewVideoSource.Resolution.Height }) };
                case FfiRequest.MessageOneofCase.CreateAudioTrack:
                    return new FfiResponse { CreateAudioTrack = NewTrack(r.CreateAudioTrack.Name, TrackKind.KindAudio, Handles.Get<AudioSourceObj>(r.CreateAudioTrack.SourceHandle)) };
                case FfiRequest.MessageOneofCase.CreateVideoTrack:
                    return new FfiResponse { CreateVideoTrack = NewTrack(r.CreateVideoTrack.Name, TrackKind.KindVideo, Handles.Get<VideoSourceObj>(r.CreateVideoTrack.SourceHandle)) };
                case FfiRequest.MessageOneofCase.PublishTrack: Publish(r.PublishTrack); return new FfiResponse { PublishTrack = new Empty() };
                case FfiRequest.MessageOneofCase.UnpublishTrack:
                {
                    var me = Handles.Get<ParticipantRef>(r.UnpublishTrack.LocalParticipantHandle).Member;
                    var pub = me.Published.FirstOrDefault(p => p.Info.Sid == r.UnpublishTrack.TrackSid);
                    if (pub == null) { Callback(r.UnpublishTrack.RequestAsyncId, "track not published"); return new FfiResponse { UnpublishTrack = new Empty() }; }
                    Unpublish(pub);
                    Callback(r.UnpublishTrack.RequestAsyncId);
                    return new FfiResponse { UnpublishTrack = new Empty() };
                }
                case FfiRequest.MessageOneofCase.CaptureAudioFrame: CaptureAudio(r.CaptureAudioFrame); return new FfiResponse { CaptureAudioFrame = new Empty() };
                case FfiRequest.MessageOneofCase.CaptureVideoFrame: return new FfiResponse { CaptureVideoFrame = CaptureVideo(r.CaptureVideoFrame) };
                case FfiRequest.MessageOneofCase.NewAudioStream:
                {
                    var sub = Handles.Get<Subscription>(r.NewAudioStream.TrackHandle);
                    if (sub.Pub.Track.Kind != TrackKind.KindAudio) throw new InvalidOperationException("not an audio track");
                    return new FfiResponse { NewAudioStream = NewStream(sub, new StreamObj { SampleRate = r.NewAudioStream.SampleRate, Channels = r.NewAudioStream.NumChannels }) };
                }
                case FfiRequest.MessageOneofCase.NewVideoStream:
                {
                    var sub = Handles.Get<Subscription>(r.NewVideoStream.TrackHandle);
                    if (sub.Pub.Track.Kind != TrackKind.KindVideo) throw new InvalidOperationException("not a video track");
                    return new FfiResponse { NewVideoStream = NewStream(sub, new StreamObj { Format = r.NewVideoStream.Format }) };
                }
                default: throw new InvalidOperationException("unknown request");
            }
        }
    }

    public static bool Drop(ulong handle)
    {
        lock (Gate)
        {
            switch (Handles.Remove(handle))
            {
                case null: return false;
                case ResponseBuffer b: unsafe { NativeMemory.Free((void*)b.Pointer); } break;
                case StreamObj s: s.Sub.Streams.Remove(s); break;
                // Letting go of a room still connected leaves it.
                case Member m when Rooms.GetValueOrDefault(m.Room)?.Contains(m) == true: Leave(m); break;
            }
            return true;
        }
    }

    private static OwnedSource Owned(object source) => new() { Handle = new FfiOwnedHandle { Id = Handles.Add(source) } };

    private static OwnedTrack NewTrack(string name, TrackKind kind, object source)
    {
        var t = new LocalTrackObj { Sid = NewSid("TR"), Name = name, Kind = kind, Source = source };
        return new OwnedTrack { Handle = new FfiOwnedHandle { Id = Handles.Add(t) }, Info = new TrackPublicationInfo { Sid = t.Sid, Name = name, Kind = kind } };
    }

    private static OwnedStream NewStream(Subscription sub, StreamObj s)
    {
        s.Sub = sub;
        s.Handle = Handles.Add(s);
        sub.Streams.Add(s);
        return new OwnedStream { Handle = new FfiOwnedHandle { Id = s.Handle } };
    }

    private static OwnedParticipant View(Member m) => new()
    {
        Handle = new FfiOwnedHandle { Id = Handles.Add(new ParticipantRef(m)) },
        Info = new ParticipantInfo { Sid = m.Sid, Identity = m.Identity, Name = m.Name },
    };

    private static void Callback(ulong asyncId, string error = "", ConnectCallback? connect = null, TrackPublicationInfo? publication = null)
    {
        var cb = new RequestCallback { AsyncId = asyncId, Error = error };
        if (connect != null) cb.Connect = connect;
        if (publication != null) cb.Publication = publication;
        Events.Send(new FfiEvent { Callback = cb });
    }

    private static void RoomEvent(Member to, Action<RoomEvent> fill)
    {
        var e = new RoomEvent { RoomHandle = to.RoomHandle };
        fill(e);
        Events.Send(new FfiEvent { RoomEvent = e });
    }

    /// <summary>The token names the room, the identity and the display name: room=..&amp;identity=..&amp;name=.. (URL-encoded).</summary>
    private static Dictionary<string, string> ReadToken(string token) => token.Split('&', StringSplitOptions.RemoveEmptyEntries)
        .Select(kv => kv.Split('=', 2)).Where(kv => kv.Length == 2)
        .ToDictionary(kv => kv[0], kv => Uri.UnescapeDataString(kv[1]));

    private static void Connect(ConnectRequest r)
    {
        var t = ReadToken(r.Token);
        if (!t.TryGetValue("room", out var room) || !t.TryGetValue("identity", out var identity) || room.Length == 0 || identity.Length == 0)
        {
            Callback(r.RequestAsyncId, "invalid token");
            return;
        }
        if (!Rooms.TryGetValue(room, out var members)) Rooms[room] = members = new();
        if (members.Any(m => m.Identity == identity))
        {
            Callback(r.RequestAsyncId, $"{identity} is already in the room");
            return;
        }
        var me = new Member { Room = room, Sid = NewSid("PA"), Identity = identity, Name = t.GetValueOrDefault("name") ?? identity, AutoSubscribe = r.Options?.AutoSubscribe ?? true };
        me.RoomHandle = Handles.Add(me);
        var connect = new ConnectCallback { Room = new FfiOwnedHandle { Id = me.RoomHandle }, LocalParticipant = View(me) };
        connect.Participants.AddRange(members.Select(View));
        Callback(r.RequestAsyncId, connect: connect);
        foreach (var other in members) RoomEvent(other, e => e.ParticipantConnected = View(me));
        members.Add(me);
        if (me.AutoSubscribe)
            foreach (var pub in members.SelectMany(m => m.Published).ToList()) Subscribe(me, pub);
    }

    private static void Publish(PublishTrackRequest r)
    {
        var me = Handles.Get<ParticipantRef>(r.LocalParticipantHandle).Member;
        var track = Handles.Get<LocalTrackObj>(r.TrackHandle);
        if (me.Published.Any(p => p.Track == track)) { Callback(r.RequestAsyncId, "track already published"); return; }
        var pub = new Publication
        {
            Owner = me, Track = track,
            Info = new TrackPublicationInfo { Sid = track.Sid, Name = track.Name, Kind = track.Kind, Source = r.Options?.Source ?? TrackSource.SourceUnknown },
        };
        me.Published.Add(pub);
        Callback(r.RequestAsyncId, publication: pub.Info);
        foreach (var other in Rooms[me.Room].Where(m => m != me && m.AutoSubscribe)) Subscribe(other, pub);
    }

    private static void Subscribe(Member subscriber, Publication pub)
    {
        var sub = new Subscription { Pub = pub, Subscriber = subscriber };
        pub.Subscribers.Add(sub);
        subscriber.Subscribed.Add(sub);
        var track = new OwnedTrack { Handle = new FfiOwnedHandle { Id = Handles.Add(sub) }, Info = pub.Info };
        RoomEvent(subscriber, e => e.TrackSubscribed = new TrackSubscribed { ParticipantIdentity = pub.Owner.Identity, Track = track });
    }

    /// <summary>Ends the subscription: its streams see end of stream, its subscriber is told.</summary>
    private static void EndSubscription(Subscription sub, bool tellSubscriber)
    {
        foreach (var s in sub.Streams) Events.Send(new FfiEvent { StreamEvent = new StreamEvent { StreamHandle = s.Handle, Eos = new Empty() } });
        sub.Streams.Clear();
        sub.Pub.Subscribers.Remove(sub);
        sub.Subscriber.Subscribed.Remove(sub);
        if (tellSubscriber)
            RoomEvent(sub.Subscriber, e => e.TrackUnsubscribed = new TrackUnsubscribed { ParticipantIdentity = sub.Pub.Owner.Identity, TrackSid = sub.Pub.Info.Sid });
    }

    private static void Unpublish(Publication pub)
    {
        foreach (var sub in pub.Subscribers.ToList()) EndSubscription(sub, true);
        pub.Owner.Published.Remove(pub);
    }

    private static void Leave(Member me)
    {
        if (!Rooms.TryGetValue(me.Room, out var members) || !members.Remove(me)) return;
        foreach (var pub in me.Published.ToList()) Unpublish(pub);
        foreach (var sub in me.Subscribed.ToList()) EndSubscription(sub, false);
        foreach (var other in members) RoomEvent(other, e => e.ParticipantDisconnected = me.Identity);
        if (members.Count == 0) Rooms.Remove(me.Room);
    }

    private static IEnumerable<StreamObj> StreamsOf(object source) => Rooms.Values.SelectMany(m => m).SelectMany(m => m.Published)
        .Where(p => p.Track.Source == source).SelectMany(p => p.Subscribers).SelectMany(s => s.Streams);

    private static unsafe void CaptureAudio(CaptureAudioFrameRequest r)
    {
        var b = r.Buffer;
        var samples = new ReadOnlySpan<short>((void*)b.DataPtr, checked((int)(b.SamplesPerChannel * b.NumChannels))).ToArray();
        foreach (var s in StreamsOf(Handles.Get<AudioSourceObj>(r.SourceHandle)))
        {
            var converted = Media.Resample(samples, (int)b.NumChannels, (int)b.SampleRate, (int)s.Channels, (int)s.SampleRate);
            var bytes = new byte[converted.Length * 2];
            Buffer.BlockCopy(converted, 0, bytes, 0, bytes.Length);
            Events.Send(new FfiEvent { StreamEvent = new StreamEvent
            {
                StreamHandle = s.Handle,
                AudioFrame = new AudioFrameData { Data = ByteString.CopyFrom(bytes), NumChannels = s.Channels, SampleRate = s.SampleRate, SamplesPerChannel = (uint)(converted.Length / Math.Max(s.Channels, 1)) },
            } });
        }
        Callback(r.RequestAsyncId);
    }

    private static unsafe CaptureVideoFrameResponse CaptureVideo(CaptureVideoFrameRequest r)
    {
        var source = Handles.Get<VideoSourceObj>(r.SourceHandle);
        var b = r.Buffer;
        int w = (int)b.Width, h = (int)b.Height;
        if (b.DataLen < (ulong)Media.Size(b.Type, w, h)) return new CaptureVideoFrameResponse { Error = "frame buffer too small" };
        var data = new ReadOnlySpan<byte>((void*)b.DataPtr, (int)b.DataLen).ToArray();
        var rgba = Media.ToRgba(b.Type, w, h, data);
        foreach (var s in StreamsOf(source))
            Events.Send(new FfiEvent { StreamEvent = new StreamEvent
            {
                StreamHandle = s.Handle,
                VideoFrame = new VideoFrameData
                {
                    Type = s.Format, Width = b.Width, Height = b.Height, TimestampUs = r.TimestampUs, Rotation = r.Rotation,
                    Data = ByteString.CopyFrom(Media.FromRgba(s.Format, w, h, rgba)),
                },
            } });
        return new CaptureVideoFrameResponse();
    }
}
