using NAudio.CoreAudioApi;
using NAudio.Wave;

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

        ISampleProvider provider = new WaveInProvider(_waveIn).ToSampleProvider();

        // Downmix to mono.
        if (_waveIn.WaveFormat.Channels == 2)
        {
            provider = new NAudio.Wave.SampleProviders.StereoToMonoSampleProvider(provider)
            {
                LeftVolume = 0.5f,
                RightVolume = 0.5f,
            };
        }
        else if (_waveIn.WaveFormat.Channels > 2)
        {
            // Keep only the first channel.
            provider = new NAudio.Wave.SampleProviders.MultiplexingSampleProvider(new ISampleProvider[] { provider }, 1);
        }

        // Resample to 48k if needed.
        if (_waveIn.WaveFormat.SampleRate != SampleRate)
        {
            provider = new NAudio.Wave.SampleProviders.WdlResamplingSampleProvider(provider, SampleRate);
        }

        _provider = provider;

        _waveIn.StartRecording();
        _readLoop = Task.Run(ReadLoop);
    }

    private void ReadLoop()
    {
        var pcm = new short[FrameSamples];
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                int read = _provider.Read(_floatBuffer, 0, FrameSamples);
                // A zero read retries at once with no delay, so this loop relies on the provider
                // blocking until data arrives.
                if (read <= 0) continue;
                for (int i = 0; i < read; i++)
                {
                    float v = _floatBuffer[i];
                    if (v > 1f) v = 1f; else if (v < -1f) v = -1f;
                    pcm[i] = (short)(v * 32767f);
                }
                // The tail past a short read is zeroed so stale samples from the previous frame
                // are not sent.
                for (int i = read; i < FrameSamples; i++) pcm[i] = 0;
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
