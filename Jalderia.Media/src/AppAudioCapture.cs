using System.Diagnostics;
using System.Text;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Jalderia.Media;

/// <summary>
/// Per-process audio via the Process Loopback API (Windows 10 19041+/11).
/// Spawns the native ApplicationLoopback.exe which streams raw WAV to stdout;
/// we parse the header, downmix to mono and resample to 48k. No driver or
/// cable needed — captures exactly one app's audio.
/// </summary>
public sealed class AppAudioCapture : IDisposable
{
    public event Action<short[]>? Frame;

    private const int SampleRate = AudioCapture.SampleRate;
    private const int FrameSamples = AudioCapture.FrameSamples;

    private readonly int _pid;
    private readonly string _exePath;
    private readonly CancellationTokenSource _cts = new();
    private readonly object _gate = new();

    private BufferedWaveProvider? _buffer;
    private ISampleProvider? _samples;
    private Task? _consumeTask;
    private readonly float[] _floatFrame = new float[FrameSamples];
    private readonly short[] _pcmFrame = new short[FrameSamples];
    private bool _disposed;

    public AppAudioCapture(int pid, string exePath)
    {
        _pid = pid;
        _exePath = exePath;
    }

    public void Start()
    {
        _ = Task.Run(LoopAsync);
    }

    /// <summary>Keeps the native loopback process alive across drops — apps like
    /// Discord release their audio endpoint mid-stream and the helper exits.</summary>
    private async Task LoopAsync()
    {
        while (!_cts.IsCancellationRequested && !_disposed)
        {
            try { await RunOnceAsync(_cts.Token); }
            catch (OperationCanceledException) { break; }
            catch { /* restart below */ }
            if (_cts.IsCancellationRequested || _disposed) break;
            // The 400 ms pause keeps a helper that fails at once from being respawned in a tight
            // loop.
            try { await Task.Delay(400, _cts.Token); } catch { break; }
        }
    }

    private async Task RunOnceAsync(CancellationToken ct)
    {
        var psi = new ProcessStartInfo
        {
            FileName = _exePath,
            Arguments = _pid.ToString(),
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        using var process = new Process { StartInfo = psi };
        if (!process.Start())
            throw new InvalidOperationException("failed to start ApplicationLoopback");
        try
        {
            var headerParsed = false;
            var pending = new List<byte>(8192);
            var chunk = new byte[8192];
            var stdout = process.StandardOutput.BaseStream;

            while (!ct.IsCancellationRequested)
            {
                var n = await stdout.ReadAsync(chunk, ct);
                // Zero bytes means the helper closed stdout, which ends this run and lets LoopAsync
                // restart it.
                if (n == 0) break;

                if (!headerParsed)
                {
                    // Bytes accumulate until the whole header, up to the start of the data chunk, has
                    // arrived, since it can span several reads.
                    pending.AddRange(chunk.AsSpan(0, n).ToArray());
                    if (TryParseHeader(pending.ToArray(), out var format, out var dataOffset))
                    {
                        headerParsed = true;
                        SetupPipeline(format);
                        if (dataOffset < pending.Count)
                            AddPcm(pending.GetRange(dataOffset, pending.Count - dataOffset).ToArray());
                        pending.Clear();
                    }
                    else if (pending.Count > 65536)
                    {
                        // Fallback: assume 48k stereo s16
                        headerParsed = true;
                        SetupPipeline(new WavFormat(SampleRate, 2, 16, false));
                        AddPcm(pending.ToArray());
                        pending.Clear();
                    }
                }
                else
                {
                    AddPcm(chunk, n);
                }
            }

            try { process.WaitForExit(1000); } catch { }
        }
        finally
        {
            // Cancelled, failed or ended, the helper never outlives its run.
            try { if (!process.HasExited) process.Kill(); } catch { }
        }
    }

    private void SetupPipeline(WavFormat format)
    {
        var waveFormat = format.IsFloat
            ? WaveFormat.CreateIeeeFloatWaveFormat(format.SampleRate, format.Channels)
            : new WaveFormat(format.SampleRate, format.BitsPerSample, format.Channels);

        // The swap is done under the lock so ConsumeAsync and AddPcm never see a half-built
        // pipeline.
        lock (_gate)
        {
            _buffer = new BufferedWaveProvider(waveFormat)
            {
                BufferDuration = TimeSpan.FromSeconds(2),
                DiscardOnBufferOverflow = true,
                // A read returns only what the helper has sent, never padding silence.
                ReadFully = false,
            };
            ISampleProvider provider = _buffer.ToSampleProvider();
            if (format.Channels == 2)
                provider = new StereoToMonoSampleProvider(provider)
                {
                    LeftVolume = 0.5f,
                    RightVolume = 0.5f,
                };
            else if (format.Channels > 2)
                provider = new MultiplexingSampleProvider(new ISampleProvider[] { provider }, 1);
            if (format.SampleRate != SampleRate)
                provider = new WdlResamplingSampleProvider(provider, SampleRate);
            _samples = provider;
        }

        // Only one consumer is ever started; on a restart the new pipeline is picked up through
        // _samples under _gate.
        _consumeTask ??= Task.Run(ConsumeAsync);
    }

    private void AddPcm(byte[] data, int count)
    {
        lock (_gate) _buffer?.AddSamples(data, 0, count);
    }

    private void AddPcm(byte[] data)
    {
        lock (_gate) _buffer?.AddSamples(data, 0, data.Length);
    }

    private async Task ConsumeAsync()
    {
        var clock = Stopwatch.StartNew();
        var due = TimeSpan.Zero;
        while (!_cts.IsCancellationRequested && !_disposed)
        {
            ISampleProvider? p;
            bool ready;
            // A frame is read once the helper has sent 10 ms of audio; until then, nothing is due
            // earlier than now.
            lock (_gate) { p = _samples; ready = _buffer?.BufferedDuration >= TimeSpan.FromMilliseconds(10); }
            if (p == null || !ready) { await Task.Delay(5); if (due < clock.Elapsed) due = clock.Elapsed; continue; }
            int read;
            try { read = p.Read(_floatFrame, 0, FrameSamples); }
            catch { await Task.Delay(5); continue; }
            if (read <= 0) { await Task.Delay(5); continue; }
            // Short reads are zero-padded so every frame is exactly 480 samples (10 ms at 48 kHz).
            for (var i = 0; i < FrameSamples; i++)
            {
                var vf = i < read ? _floatFrame[i] : 0f;
                if (vf > 1f) vf = 1f;
                else if (vf < -1f) vf = -1f;
                // Samples are clamped to -1..1 first because the resampler and downmix can
                // overshoot; 1.0 maps to 32767 and -1.0 to -32767.
                _pcmFrame[i] = (short)(vf * short.MaxValue);
            }
            // The helper streams in bursts; the frames of a burst go out 10 ms apart, the rate
            // they were captured at.
            var wait = due - clock.Elapsed;
            if (wait > TimeSpan.Zero) await Task.Delay(wait);
            due += TimeSpan.FromMilliseconds(10);
            // The shared buffer is cloned so subscribers can keep the array while the next frame
            // overwrites it.
            Frame?.Invoke((short[])_pcmFrame.Clone());
        }
    }

    private static bool TryParseHeader(byte[] data, out WavFormat format, out int dataOffset)
    {
        format = default;
        dataOffset = -1;
        // 44 bytes is the size of the smallest canonical WAV header.
        if (data.Length < 44) return false;
        if (Encoding.ASCII.GetString(data, 0, 4) != "RIFF") return false;
        if (Encoding.ASCII.GetString(data, 8, 4) != "WAVE") return false;

        var offset = 12;
        var fmtFound = false;
        var sampleRate = 0;
        var bits = 0;
        var channels = 0;
        var isFloat = false;

        while (offset + 8 <= data.Length)
        {
            var id = Encoding.ASCII.GetString(data, offset, 4);
            var size = BitConverter.ToInt32(data, offset + 4);
            // A chunk that runs past the bytes read so far fails the parse, so the caller waits
            // for more data. The data chunk is the exception: a live stream declares a size it
            // never ends, and its samples follow its header.
            if (id != "data" && (size < 0 || offset + 8 + size > data.Length)) return false;

            if (id == "fmt ")
            {
                var audioFormat = BitConverter.ToUInt16(data, offset + 8);
                channels = BitConverter.ToUInt16(data, offset + 10);
                sampleRate = BitConverter.ToInt32(data, offset + 12);
                bits = BitConverter.ToUInt16(data, offset + 22);
                // Format tag 3 is IEEE float; anything else is read as integer PCM at the stated
                // bit depth.
                isFloat = audioFormat == 3;
                fmtFound = true;
            }
            else if (id == "data")
            {
                if (!fmtFound) return false;
                format = new WavFormat(sampleRate, channels, bits, isFloat);
                dataOffset = offset + 8;
                return true;
            }

            offset += 8 + size;
            // RIFF chunks are padded to even length, so an odd size is followed by one pad byte.
            if ((size & 1) != 0) offset++; // word align
        }

        return false;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _cts.Cancel();
        // Clearing the pipeline makes the consumer idle and late AddPcm calls no-ops while the
        // loops see the cancellation.
        lock (_gate) { _samples = null; _buffer = null; }
        try { _cts.Dispose(); } catch { }
    }

    private readonly record struct WavFormat(int SampleRate, int Channels, int BitsPerSample, bool IsFloat);
}
