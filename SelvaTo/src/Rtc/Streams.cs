/*
 * Turns engine events for one remote track into a readable sequence of frames. Each stream asks
 * the engine, through the shared FfiClient, for a new stream handle. It then listens to every
 * engine event and keeps only those carrying that handle, converting each one into a frame event.
 * These events go into a channel that readers drain. An end-of-stream event or Dispose completes
 * the channel.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using SelvaTo.Proto;
using SelvaTo.Rtc.Internal;

namespace SelvaTo.Rtc;

public readonly struct AudioFrameEvent(AudioFrame frame)
{
    public AudioFrame Frame { get; } = frame;
}

public struct VideoFrameEvent
{
    public VideoFrame Frame { get; init; }
    public long TimestampUs { get; init; }
    public VideoRotation Rotation { get; init; }
}

/// <summary>
/// Frames of one remote track, as the engine delivers them. The stream ends when the track is
/// unpublished or its publisher leaves, or when it is disposed.
/// </summary>
public abstract class FrameStream<T> : IDisposable
{
    /// <summary>
    /// Only OnEvent writes here, and end-of-stream or Dispose completes it; each subclass picks a
    /// bounded or an unbounded channel and reads from it.
    /// </summary>
    private protected readonly Channel<T> Frames;
    private readonly FfiHandle _handle;

    private protected FrameStream(FfiResponse response, Channel<T> frames)
    {
        Frames = frames;
        // The handle id comes from whichever of the two stream replies the engine set, and OnEvent
        // matches incoming events against that handle.
        _handle = FfiHandle.FromId((response.NewAudioStream ?? response.NewVideoStream).Handle.Id);
        // Subscribing to the shared client means this stream sees every engine event until Dispose
        // unsubscribes.
        FfiClient.Instance.EventReceived += OnEvent;
    }

    private protected abstract T Convert(StreamEvent e);

    private void OnEvent(object? sender, FfiEvent e)
    {
        // Non-stream events and events for other streams' handles are ignored, so many streams can
        // share the one event source.
        if (e.MessageCase != FfiEvent.MessageOneofCase.StreamEvent || e.StreamEvent.StreamHandle != _handle.HandleId) return;
        // Once the channel is complete, TryComplete and TryWrite return false instead of throwing,
        // so a repeated end-of-stream or a late event is simply dropped.
        if (e.StreamEvent.DetailCase == StreamEvent.DetailOneofCase.Eos) Frames.Writer.TryComplete();
        else Frames.Writer.TryWrite(Convert(e.StreamEvent));
    }

    public void Dispose()
    {
        // Unsubscribing first stops new writes before the channel is completed and the handle
        // released. Readers still receive frames already queued before their sequence ends.
        FfiClient.Instance.EventReceived -= OnEvent;
        Frames.Writer.TryComplete();
        _handle.Dispose();
    }
}

public sealed class AudioStream : FrameStream<AudioFrameEvent>, IAsyncEnumerable<AudioFrameEvent>
{
    /// <summary>
    /// The channel is unbounded, so no audio frame is dropped, but unread frames keep piling up in
    /// memory. SingleReader assumes that only one enumerator reads at a time.
    /// </summary>
    public AudioStream(RemoteAudioTrack track, int sampleRate, int numChannels)
        : base(FfiClient.Instance.SendRequest(new FfiRequest
        {
            NewAudioStream = new NewAudioStreamRequest { TrackHandle = track.Handle.HandleId, SampleRate = (uint)sampleRate, NumChannels = (uint)numChannels },
        }), Channel.CreateUnbounded<AudioFrameEvent>(new UnboundedChannelOptions { SingleReader = true }))
    { }

    private protected override AudioFrameEvent Convert(StreamEvent e)
    {
        var f = e.AudioFrame;
        // The data holds 16-bit samples, and an odd trailing byte is dropped: 7 bytes give 3
        // samples, copied from the first 6 bytes in the machine's byte order.
        var samples = new short[f.Data.Length / 2];
        Buffer.BlockCopy(f.Data.ToByteArray(), 0, samples, 0, samples.Length * 2);
        return new AudioFrameEvent(new AudioFrame(samples, (int)f.SampleRate, (int)f.NumChannels, (int)f.SamplesPerChannel));
    }

    public async IAsyncEnumerator<AudioFrameEvent> GetAsyncEnumerator(CancellationToken cancellationToken = default)
    {
        // The loop ends normally once the channel is completed; cancelling it stops only this
        // read, not the stream itself.
        await foreach (var frame in Frames.Reader.ReadAllAsync(cancellationToken)) yield return frame;
    }
}

public sealed class VideoStream : FrameStream<VideoFrameEvent>
{
    /// <summary>
    /// Frames arrive converted to <paramref name="format"/>. At most <paramref name="capacity"/>
    /// frames wait to be read, the oldest dropped first; 0 keeps only the newest.
    /// </summary>
    public VideoStream(RemoteVideoTrack track, VideoBufferType format, int capacity)
        : base(FfiClient.Instance.SendRequest(new FfiRequest
        {
            NewVideoStream = new NewVideoStreamRequest { TrackHandle = track.Handle.HandleId, Format = format },
        }), Channel.CreateBounded<VideoFrameEvent>(new BoundedChannelOptions(Math.Max(capacity, 1)) { FullMode = BoundedChannelFullMode.DropOldest }))
    { }

    /// <summary>
    /// Each frame's pixel data is copied out of the engine message into a new array.
    /// </summary>
    private protected override VideoFrameEvent Convert(StreamEvent e)
    {
        var f = e.VideoFrame;
        return new VideoFrameEvent
        {
            Frame = new VideoFrame((int)f.Width, (int)f.Height, f.Type, f.Data.ToByteArray()),
            TimestampUs = f.TimestampUs, Rotation = f.Rotation,
        };
    }

    /// <summary>Takes the next waiting frame, if any; never blocks.</summary>
    public bool TryRead(ref VideoFrameEvent frame)
    {
        // When this returns false, frame keeps whatever value the caller passed in.
        if (!Frames.Reader.TryRead(out var next)) return false;
        frame = next;
        return true;
    }
}
