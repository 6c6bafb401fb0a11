using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Jalderia.Media;

/// <summary>
/// Buffered playback of remote mono 48 kHz PCM16 audio to the chosen output device.
/// </summary>
public sealed class AudioPlayback : IDisposable
{
    private readonly BufferedWaveProvider _buffer;
    private readonly IWavePlayer _output;
    private readonly bool _available;

    public AudioPlayback(string? deviceId = null)
    {
        _buffer = new BufferedWaveProvider(new WaveFormat(AudioCapture.SampleRate, 16, 1))
        {
            BufferDuration = TimeSpan.FromSeconds(2),
            DiscardOnBufferOverflow = true,
        };

        try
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

            // A resolved device goes through WASAPI shared mode; otherwise WaveOutEvent plays to
            // the default output, both with 150 ms latency.
            _output = device != null
                ? new WasapiOut(device, AudioClientShareMode.Shared, useEventSync: false, latency: 150)
                : new WaveOutEvent { DesiredLatency = 150 };

            _output.Init(_buffer);
            _output.Play();
            _available = true;
        }
        catch
        {
            // If output setup fails, playback is marked unavailable and Add silently drops audio.
            // A player whose Init failed is let go too, so setting Volume does nothing.
            _output = null!;
            _available = false;
        }
    }

    /// <summary>Set output gain 0..1 by adjusting the player volume.</summary>
    public float Volume
    {
        // Reports 0 when no known player type was created.
        get => _output switch
        {
            WasapiOut w => w.Volume,
            WaveOutEvent o => o.Volume,
            _ => 0f,
        };
        set
        {
            var v = System.Math.Clamp(value, 0f, 1f);
            if (_output is WasapiOut w) w.Volume = v;
            else if (_output is WaveOutEvent o) o.Volume = v;
        }
    }

    public void Add(ReadOnlySpan<short> samples)
    {
        if (!_available) return;
        // Samples are reinterpreted as bytes in machine byte order, which matches the 16-bit PCM
        // buffer format.
        byte[] bytes = System.Runtime.InteropServices.MemoryMarshal.AsBytes(samples).ToArray();
        _buffer.AddSamples(bytes, 0, bytes.Length);
    }

    public void Dispose()
    {
        try { _output?.Stop(); } catch { }
        _output?.Dispose();
    }
}
