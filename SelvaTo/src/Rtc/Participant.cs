/*
 * Wraps the participants and track publications the engine reports: each participant takes
 * ownership of the engine handle in its OwnedParticipant and copies the info fields once.
 * LocalParticipant publishes and unpublishes through FfiClient's async-id requests, each awaiting
 * the engine's callback. RemoteParticipant keeps the subscribed publications that Room fills in,
 * and on Release it disposes their track handles along with its own. TrackPublishOptions and
 * VideoEncodingOptions are copied field by field into the protobuf options.
 */
using SelvaTo.Proto;
using SelvaTo.Rtc.Internal;

namespace SelvaTo.Rtc;

public abstract class Participant
{
    internal Participant(OwnedParticipant owned)
    {
        // From here on the participant owns this handle; Room's disconnect handling disposes it.
        Handle = FfiHandle.FromId(owned.Handle.Id);
        Sid = owned.Info.Sid;
        Identity = owned.Info.Identity;
        Name = owned.Info.Name;
    }

    internal FfiHandle Handle { get; }
    public string Sid { get; }
    public string Identity { get; }
    public string Name { get; }
}

public sealed class LocalParticipant : Participant
{
    internal LocalParticipant(OwnedParticipant owned) : base(owned) { }

    /// <summary>Publishes a local track into the room; the others subscribe to it.</summary>
    public async Task<LocalTrackPublication> PublishTrackAsync(LocalTrack track, TrackPublishOptions? options = null)
    {
        var client = FfiClient.Instance;
        // The same id goes into the request and into RequestAsync, which matches the engine's
        // callback by it.
        var id = client.NextAsyncId();
        var request = new PublishTrackRequest { RequestAsyncId = id, LocalParticipantHandle = Handle.HandleId, TrackHandle = track.Handle.HandleId };
        // Without options, request.Options stays unset.
        if (options != null)
        {
            request.Options = new Proto.TrackPublishOptions { VideoCodec = options.VideoCodec, Simulcast = options.Simulcast, Source = options.Source };
            if (options.VideoEncoding is { } enc)
                request.Options.VideoEncoding = new VideoEncoding { MaxBitrate = enc.MaxBitrate, MaxFramerate = enc.MaxFramerate };
        }
        var callback = await client.RequestAsync(new FfiRequest { PublishTrack = request }, id);
        // The publication info comes from the callback, while the track passed in is kept rather
        // than replaced by an engine-made one.
        return new LocalTrackPublication(callback.Publication, track);
    }

    public async Task UnpublishTrackAsync(string sid)
    {
        var client = FfiClient.Instance;
        var id = client.NextAsyncId();
        // Completes once the engine's callback arrives; an error in that callback throws
        // InvalidOperationException from RequestAsync.
        await client.RequestAsync(new FfiRequest
        {
            UnpublishTrack = new UnpublishTrackRequest { RequestAsyncId = id, LocalParticipantHandle = Handle.HandleId, TrackSid = sid },
        }, id);
    }
}

public sealed class RemoteParticipant : Participant
{
    internal RemoteParticipant(OwnedParticipant owned) : base(owned) { }

    /// <summary>The participant's subscribed tracks, by publication sid.</summary>
    public Dictionary<string, RemoteTrackPublication> Publications { get; } = new();

    internal void Release()
    {
        // Track handles go before the participant's own; FfiHandle drops a handle only once, so
        // disposing an already released handle again is harmless.
        foreach (var p in Publications.Values) p.Track.Handle.Dispose();
        Publications.Clear();
        Handle.Dispose();
    }
}

public abstract class TrackPublication(TrackPublicationInfo info)
{
    public string Sid { get; } = info.Sid;
    public string? Name { get; } = info.Name;
    public TrackSource Source { get; } = info.Source;
}

public sealed class LocalTrackPublication(TrackPublicationInfo info, LocalTrack track) : TrackPublication(info)
{
    public LocalTrack Track { get; } = track;
}

public sealed class RemoteTrackPublication(TrackPublicationInfo info, RemoteTrack track) : TrackPublication(info)
{
    public RemoteTrack Track { get; } = track;
}

public sealed class TrackPublishOptions
{
    public VideoCodec VideoCodec { get; set; }
    public bool Simulcast { get; set; }
    public TrackSource Source { get; set; }
    public VideoEncodingOptions? VideoEncoding { get; set; }
}

public sealed class VideoEncodingOptions
{
    /// <summary>Bits per second.</summary>
    public ulong MaxBitrate { get; set; }
    public double MaxFramerate { get; set; }
}
