using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Jalderia.Media;

/// <summary>
/// Buffered playback of remote mono 48 kHz PCM16 audio to the chosen output device: each remote
/// track has its own buffer, and the tracks are mixed.
/// </summary>
public sealed class AudioPlayback : IDisposable
{
    private readonly MixingSampleProvider _mix = new(WaveFormat.CreateIeeeFloatWaveFormat(AudioCapture.SampleRate, 1)) { ReadFully = true };
    private readonly Dictionary<string, BufferedWaveProvider> _tracks = new();
    private readonly IWavePlayer _output;

    public AudioPlayback(string? deviceId = null)
    {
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

            _output.Init(_mix, convertTo16Bit: true);
            _output.Play();
        }
        catch
        {
            // If output setup fails, nothing plays the mix and each track's buffer drops what
            // overflows it. A player whose Init failed is let go too, so setting Volume does
            // nothing.
            _output = null!;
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

    /// <summary>The mix of every remote track, as the output device reads it.</summary>
    internal ISampleProvider Mix => _mix;

    public void Add(string track, ReadOnlySpan<short> samples)
    {
        BufferedWaveProvider? buffer;
        lock (_tracks)
        {
            if (!_tracks.TryGetValue(track, out buffer))
            {
                // A track's buffer reads silence while it is empty, so it stays in the mix.
                _tracks[track] = buffer = new BufferedWaveProvider(new WaveFormat(AudioCapture.SampleRate, 16, 1))
                {
                    BufferDuration = TimeSpan.FromSeconds(2),
                    DiscardOnBufferOverflow = true,
                };
                _mix.AddMixerInput(buffer);
            }
        }
        // Samples are reinterpreted as bytes in machine byte order, which matches the 16-bit PCM
        // buffer format.
        byte[] bytes = System.Runtime.InteropServices.MemoryMarshal.AsBytes(samples).ToArray();
        buffer.AddSamples(bytes, 0, bytes.Length);
    }

    public void Dispose()
    {
        try { _output?.Stop(); } catch { }
        _output?.Dispose();
    }
}
