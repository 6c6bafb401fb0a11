/*
 * Checks that AudioPlayback sums frames added under two different identities into one stream
 * instead of queuing them one after the other.
 */
using Jalderia.Media;
using Xunit;

namespace Jalderia.Media.Tests;

public class AudioPlaybackTests
{
    [Fact]
    public void TwoRemoteTracks_PlayMixed_NotOneAfterTheOther()
    {
        using var playback = new AudioPlayback();
        playback.Add("alice", Enumerable.Repeat((short)1000, AudioCapture.FrameSamples).ToArray());
        playback.Add("bob", Enumerable.Repeat((short)2000, AudioCapture.FrameSamples).ToArray());

        var heard = new float[2 * AudioCapture.FrameSamples];
        Assert.Equal(heard.Length, playback.Mix.Read(heard, 0, heard.Length));
        // 1000 + 2000 summed and scaled by 1/32768 as float; the second frame is silence.
        Assert.All(heard[..AudioCapture.FrameSamples], s => Assert.Equal(3000 / 32768f, s, 4));
        Assert.All(heard[AudioCapture.FrameSamples..], s => Assert.Equal(0f, s));
    }
}
