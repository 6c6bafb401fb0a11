using System.Collections.Concurrent;
using Jalderia.Media;
using Xunit;

namespace Jalderia.Media.Tests;

/// <summary>Per-app audio from a helper that streams WAV to its stdout, as the loopback helper does.</summary>
public class AppAudioCaptureTests
{
    [Fact, System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public async Task LiveFloatStream_GoesOutAsItsOwnTenMillisecondFrames()
    {
        // 100 ms of a 48 kHz stereo float tone behind a header whose data chunk declares no end.
        var dir = Directory.CreateTempSubdirectory().FullName;
        var wav = Path.Combine(dir, "live.wav");
        using (var w = new BinaryWriter(File.Create(wav)))
        {
            w.Write("RIFF"u8); w.Write(-1); w.Write("WAVE"u8);
            w.Write("fmt "u8); w.Write(16); w.Write((short)3); w.Write((short)2); w.Write(48000); w.Write(48000 * 8); w.Write((short)8); w.Write((short)32);
            w.Write("data"u8); w.Write(-1);
            for (var i = 0; i < 4800; i++) { var v = 0.5f * MathF.Sin(i * 2 * MathF.PI * 440 / 48000); w.Write(v); w.Write(v); }
        }
        var helper = Path.Combine(dir, "helper.sh");
        File.WriteAllText(helper, $"#!/bin/sh\ncat '{wav}'\nsleep 5\n");
        File.SetUnixFileMode(helper, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var frames = new ConcurrentQueue<short[]>();
        using (var capture = new AppAudioCapture(1234, helper))
        {
            capture.Frame += frames.Enqueue;
            capture.Start();
            await Task.Delay(1000);
        }
        Assert.Equal(10, frames.Count);
        Assert.All(frames, f => Assert.InRange(f.Max(), (short)16000, (short)16400));
    }
}
