/*
 * Wraps engine tracks: each one keeps the engine handle, sid and name taken from the OwnedTrack
 * the engine returns. Local tracks are made by asking the engine, through the shared FfiClient, to
 * build a track over an audio or video source. Remote tracks can only be constructed inside this
 * library.
 */
using SelvaTo.Proto;
using SelvaTo.Rtc.Internal;

namespace SelvaTo.Rtc;

public abstract class Track
{
    internal Track(OwnedTrack owned)
    {
        // Sid and name are read once here and never refreshed afterwards.
        Handle = FfiHandle.FromId(owned.Handle.Id);
        Sid = owned.Info.Sid;
        Name = owned.Info.Name;
    }

    internal FfiHandle Handle { get; }
    public string Sid { get; }
    public string Name { get; }
}

public abstract class LocalTrack(OwnedTrack owned) : Track(owned);
public abstract class RemoteTrack(OwnedTrack owned) : Track(owned);

public sealed class LocalAudioTrack : LocalTrack
{
    private LocalAudioTrack(OwnedTrack owned) : base(owned) { }

    /// <summary>
    /// Sends the request synchronously and wraps the CreateAudioTrack part of the reply; the source
    /// must already hold an engine handle.
    /// </summary>
    public static LocalAudioTrack Create(string name, AudioSource source) => new(FfiClient.Instance.SendRequest(new FfiRequest
    {
        CreateAudioTrack = new CreateAudioTrackRequest { Name = name, SourceHandle = source.Handle.HandleId },
    }).CreateAudioTrack);
}

public sealed class LocalVideoTrack : LocalTrack
{
    private LocalVideoTrack(OwnedTrack owned) : base(owned) { }

    /// <summary>
    /// Works like LocalAudioTrack.Create, but takes a video source and wraps the CreateVideoTrack
    /// part of the reply.
    /// </summary>
    public static LocalVideoTrack Create(string name, VideoSource source) => new(FfiClient.Instance.SendRequest(new FfiRequest
    {
        CreateVideoTrack = new CreateVideoTrackRequest { Name = name, SourceHandle = source.Handle.HandleId },
    }).CreateVideoTrack);
}

public sealed class RemoteAudioTrack : RemoteTrack
{
    internal RemoteAudioTrack(OwnedTrack owned) : base(owned) { }
}

public sealed class RemoteVideoTrack : RemoteTrack
{
    internal RemoteVideoTrack(OwnedTrack owned) : base(owned) { }
}
