using System.Collections.Concurrent;
using SelvaTo.Proto;
using SelvaTo.Rtc;
using Xunit;

namespace SelvaTo.Tests;

/// <summary>Two participants of one room, in one process, on the engine stand-in.</summary>
public class RoomTests
{
    /// <summary>
    /// The token is a plain query string that carries the room, the identity and a name equal to
    /// the identity.
    /// </summary>
    private static string Token(string room, string identity) => $"room={room}&identity={identity}&name={identity}";

    private static async Task<Room> JoinAsync(string room, string identity)
    {
        var r = new Room();
        await r.ConnectAsync("ws://127.0.0.1:7880", Token(room, identity), new SelvaTo.Rtc.RoomOptions { AutoSubscribe = true });
        return r;
    }

    /// <summary>
    /// WaitAsync throws a TimeoutException after 10 seconds, so an event that never arrives fails
    /// the test.
    /// </summary>
    private static async Task<T> Within<T>(Task<T> task) => await task.WaitAsync(TimeSpan.FromSeconds(10));

    [Fact]
    public async Task Participants_SeeEachOtherJoinAndLeave()
    {
        var room = Guid.NewGuid().ToString("N");
        var a = await JoinAsync(room, "ana");
        // The handlers are attached before the second participant joins, so its join notice cannot
        // be missed. TrySetResult keeps only the first event.
        var joined = new TaskCompletionSource<RemoteParticipant>();
        var left = new TaskCompletionSource<RemoteParticipant>();
        a.ParticipantConnected += (_, p) => joined.TrySetResult(p);
        a.ParticipantDisconnected += (_, p) => left.TrySetResult(p);

        var b = await JoinAsync(room, "ben");
        Assert.Equal("ben", (await Within(joined.Task)).Identity);
        // The newcomer sees only the participant that was already in the room.
        Assert.Equal(new[] { "ana" }, b.RemoteParticipants.Keys);
        Assert.Equal("ben", b.LocalParticipant.Identity);

        await b.DisconnectAsync();
        Assert.Equal("ben", (await Within(left.Task)).Identity);
        // The first participant's view is empty once the second has left.
        Assert.Empty(a.RemoteParticipants);
        await a.DisconnectAsync();
    }

    [Fact]
    public async Task Connect_WithATokenNamingNoRoom_Fails()
    {
        // This token has no room= part, so ConnectAsync fails with the message "invalid token".
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => new Room().ConnectAsync("ws://127.0.0.1:7880", "identity=x", new SelvaTo.Rtc.RoomOptions()));
        Assert.Equal("invalid token", e.Message);
    }

    [Fact]
    public async Task AudioFrame_ReachesTheOthersStream_AndUnpublishEndsIt()
    {
        var room = Guid.NewGuid().ToString("N");
        var a = await JoinAsync(room, "ana");
        var b = await JoinAsync(room, "ben");
        var subscribed = new TaskCompletionSource<TrackEventArgs>();
        var unsubscribed = new TaskCompletionSource<TrackEventArgs>();
        b.TrackSubscribed += (_, e) => subscribed.TrySetResult(e);
        b.TrackUnsubscribed += (_, e) => unsubscribed.TrySetResult(e);

        // The source is mono at 48000 Hz and can queue up to 1000 ms of audio.
        var source = new AudioSource(48000, 1, queueSizeMs: 1000);
        var pub = await a.LocalParticipant.PublishTrackAsync(LocalAudioTrack.Create("microphone", source));
        var e = await Within(subscribed.Task);
        Assert.Equal(pub.Sid, e.Publication.Sid);
        Assert.Equal("microphone", e.Publication.Name);
        Assert.Equal("ana", e.Participant.Identity);

        // The stream asks for stereo: the mono samples arrive on both channels.
        using var stream = new AudioStream((RemoteAudioTrack)e.Track, 48000, 2);
        // The 480 samples make up 10 ms at 48000 Hz, with values 0, 10, 20 and so on up to 4790.
        var samples = Enumerable.Range(0, 480).Select(i => (short)(i * 10)).ToArray();
        await source.CaptureFrameAsync(new AudioFrame(samples, 48000, 1, samples.Length));
        var frames = new ConcurrentQueue<AudioFrame>();
        var reading = Task.Run(async () => { await foreach (var ev in stream) frames.Enqueue(ev.Frame); });
        while (frames.IsEmpty) await Task.Delay(20).WaitAsync(TimeSpan.FromSeconds(10));
        frames.TryPeek(out var frame);
        Assert.Equal(480, frame!.SamplesPerChannel);
        Assert.Equal(2, frame.NumChannels);
        // Stereo samples are interleaved, so mono sample i appears at Data[2i] and Data[2i+1].
        // Sample 7, with value 70, therefore sits at indices 14 and 15.
        Assert.Equal(samples[7], frame.Data[14]);
        Assert.Equal(samples[7], frame.Data[15]);

        await a.LocalParticipant.UnpublishTrackAsync(pub.Sid);
        Assert.Equal(pub.Sid, (await Within(unsubscribed.Task)).Publication.Sid);
        // Unpublishing ends the stream, which is what lets the await foreach in the reading task
        // finish.
        await reading.WaitAsync(TimeSpan.FromSeconds(10));
        await a.DisconnectAsync(); await b.DisconnectAsync();
    }

    [Fact]
    public async Task VideoFrame_ArrivesInTheBufferTypeTheStreamAsks()
    {
        var room = Guid.NewGuid().ToString("N");
        var a = await JoinAsync(room, "ana");
        var b = await JoinAsync(room, "ben");
        var subscribed = new TaskCompletionSource<TrackEventArgs>();
        b.TrackSubscribed += (_, e) => subscribed.TrySetResult(e);

        // The source produces 2×2 frames.
        var source = new VideoSource(2, 2);
        await a.LocalParticipant.PublishTrackAsync(LocalVideoTrack.Create("camera", source),
            new SelvaTo.Rtc.TrackPublishOptions { Source = TrackSource.SourceCamera, VideoCodec = VideoCodec.Vp8 });
        var e = await Within(subscribed.Task);
        Assert.Equal(TrackSource.SourceCamera, e.Publication.Source);

        // The stream asks for BGRA buffers, although the frames are captured as RGBA.
        using var stream = new VideoStream((RemoteVideoTrack)e.Track, VideoBufferType.Bgra, 0);
        var rgba = new byte[] { 10, 20, 30, 255, 40, 50, 60, 255, 70, 80, 90, 255, 1, 2, 3, 255 };
        source.CaptureFrame(new VideoFrame(2, 2, VideoBufferType.Rgba, rgba), 0, VideoRotation._0);
        VideoFrameEvent got = default;
        var end = DateTime.UtcNow.AddSeconds(10);
        // Polling TryRead every 20 ms, with a 10-second deadline after which the test fails.
        while (!stream.TryRead(ref got)) { Assert.True(DateTime.UtcNow < end); await Task.Delay(20); }
        Assert.Equal(VideoBufferType.Bgra, got.Frame.Type);
        Assert.Equal((2, 2), (got.Frame.Width, got.Frame.Height));
        // Converting to BGRA swaps the first and third byte of each pixel and keeps alpha, so
        // 10,20,30,255 becomes 30,20,10,255.
        Assert.Equal(new byte[] { 30, 20, 10, 255, 60, 50, 40, 255, 90, 80, 70, 255, 3, 2, 1, 255 }, got.Frame.DataBytes);
        await a.DisconnectAsync(); await b.DisconnectAsync();
    }
}
