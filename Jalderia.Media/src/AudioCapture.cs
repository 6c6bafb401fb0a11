using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Jalderia.Media;

/// <summary>
/// Captures mic or default-device system loopback as mono 48 kHz PCM16 frames,
/// delivered via <see cref="Frame"/> roughly every 10 ms.
/// </summary>
public sealed class AudioCapture : IDisposable
{
    public event Action<short[]>? Frame;

    public const int SampleRate = 48000;
    public const int FrameSamples = 480; // 10 ms

    private readonly IWaveIn _waveIn;
    private readonly ISampleProvider _provider;
    private readonly float[] _floatBuffer = new float[FrameSamples];
    private readonly SemaphoreSlim _captured = new(0);
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _readLoop;

    public AudioCapture(bool systemLoopback, string? deviceId = null)
    {
        MMDevice? device = null;
        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            try
            {
                using var enumerator = new MMDeviceEnumerator();
                device = enumerator.GetDevice(deviceId);
            }
            catch { }
        }

        // If the device id was empty or could not be resolved, the system default endpoint is
        // used.
        _waveIn = systemLoopback
            ? (device != null ? new WasapiLoopbackCapture(device) : new WasapiLoopbackCapture())
            : (device != null ? new WasapiCapture(device) : new WasapiCapture());

        // The device's audio is buffered as it arrives; a read returns only what was captured,
        // with no zero padding, and each arrival wakes the read loop.
        var captured = new BufferedWaveProvider(_waveIn.WaveFormat) { ReadFully = false, DiscardOnBufferOverflow = true };
        _waveIn.DataAvailable += (_, e) => { captured.AddSamples(e.Buffer, 0, e.BytesRecorded); _captured.Release(); };
        ISampleProvider provider = captured.ToSampleProvider();

        // Downmix to mono.
        if (_waveIn.WaveFormat.Channels == 2)
        {
            provider = new StereoToMonoSampleProvider(provider)
            {
                LeftVolume = 0.5f,
                RightVolume = 0.5f,
            };
        }
        else if (_waveIn.WaveFormat.Channels > 2)
        {
            // Keep only the first channel.
            provider = new MultiplexingSampleProvider(new ISampleProvider[] { provider }, 1);
        }

        // Resample to 48k if needed.
        if (_waveIn.WaveFormat.SampleRate != SampleRate)
        {
            provider = new WdlResamplingSampleProvider(provider, SampleRate);
        }

        _provider = provider;

        _waveIn.StartRecording();
        _readLoop = Task.Run(ReadLoop);
    }

    private void ReadLoop()
    {
        var pcm = new short[FrameSamples];
        var filled = 0;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var due = TimeSpan.Zero;
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                // When everything captured has been read, the loop waits for the device's next
                // arrival; with nothing left to catch up on, the next frame is due no earlier
                // than then.
                int read = _provider.Read(_floatBuffer, 0, FrameSamples - filled);
                if (read <= 0)
                {
                    _captured.Wait(_cts.Token);
                    if (due < clock.Elapsed) due = clock.Elapsed;
                    continue;
                }
                for (int i = 0; i < read; i++)
                {
                    float v = _floatBuffer[i];
                    if (v > 1f) v = 1f; else if (v < -1f) v = -1f;
                    pcm[filled + i] = (short)(v * short.MaxValue);
                }
                // A frame goes out only once all its samples have been captured.
                filled += read;
                if (filled < FrameSamples) continue;
                filled = 0;
                // The device hands its audio over in bursts (WASAPI polls about every 50 ms). The
                // frames of a burst go out 10 ms apart, the rate they were captured at, so a send
                // still running does not make the next frame be dropped.
                var wait = due - clock.Elapsed;
                if (wait > TimeSpan.Zero) Thread.Sleep(wait);
                due += TimeSpan.FromMilliseconds(10);
                // A fresh copy is handed out because pcm is reused on the next pass.
                Frame?.Invoke(pcm.ToArray());
            }
            catch
            {
                // Read errors are swallowed to keep capture running; after cancellation they end
                // the loop.
                if (_cts.IsCancellationRequested) break;
            }
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        try { _waveIn.StopRecording(); } catch { }
        // The loop is waited on before disposing the device so it does not read from a disposed
        // source.
        try { _readLoop.Wait(TimeSpan.FromSeconds(2)); } catch { }
        _waveIn.Dispose();
        _cts.Dispose();
    }
}
