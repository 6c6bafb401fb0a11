using System;
using SelvaTo.Rtc.Internal;
using SelvaTo.Proto;

namespace SelvaTo.Rtc;

/// <summary>
/// FFI-backed audio processing (echo cancellation, noise suppression, high-pass filter,
/// gain control).
///
/// Feed the near-end audio (the microphone) through <see cref="ProcessStream"/>, and the
/// far-end audio being played out through <see cref="ProcessReverseStream"/> so that echo
/// cancellation can subtract it.
///
/// Frames are processed in place. Each frame must hold whole 10 ms periods.
///
/// Dispose it when nothing captures or renders any more.
/// </summary>
public class AudioProcessingModule : IDisposable
{
    private readonly FfiHandle _handle;
    private readonly object _lock = new object();
    private bool _disposed;

    public AudioProcessingModule(
        bool echoCancellation = false,
        bool noiseSuppression = false,
        bool highPassFilter = false,
        bool autoGainControl = false)
    {
        var response = FfiClient.Instance.SendRequest(new FfiRequest
        {
            NewApm = new NewApmRequest
            {
                EchoCancellerEnabled = echoCancellation,
                NoiseSuppressionEnabled = noiseSuppression,
                HighPassFilterEnabled = highPassFilter,
                GainControllerEnabled = autoGainControl,
            },
        });
        // This instance owns the native handle and releases it in Dispose.
        _handle = FfiHandle.FromId(response.NewApm.Apm.Handle.Id);
    }

    /// <summary>
    /// Process a near-end frame in place.
    /// </summary>
    public void ProcessStream(AudioFrame frame) => Process(frame, reverse: false);

    /// <summary>
    /// Process a far-end frame in place, as it is about to be played out.
    /// </summary>
    public void ProcessReverseStream(AudioFrame frame) => Process(frame, reverse: true);

    /// <summary>
    /// Sets the stream delay used to line the near and the far end up, in milliseconds.
    /// </summary>
    public void SetStreamDelayMs(int delayMs)
    {
        lock (_lock)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(AudioProcessingModule));

            var response = FfiClient.Instance.SendRequest(new FfiRequest
            {
                ApmSetStreamDelay = new ApmSetStreamDelayRequest
                {
                    ApmHandle = _handle.HandleId,
                    DelayMs = delayMs,
                },
            });
            ThrowIfError(response.ApmSetStreamDelay.Error);
        }
    }

    private unsafe void Process(AudioFrame frame, bool reverse)
    {
        if (frame == null)
            throw new ArgumentNullException(nameof(frame));

        var data = frame.DataArray;
        var total = frame.TotalSamples;
        // Integer division turns rates below 100 Hz into 0, which the check rejects. The cast to
        // long keeps the product from overflowing. Example: 48000 Hz stereo gives 480 * 2 = 960
        // samples per 10 ms, so a 20 ms frame of 1920 passes and 1000 fails.
        var perPeriod = (long)(frame.SampleRate / 100) * frame.NumChannels;
        if (perPeriod <= 0 || total <= 0 || total % perPeriod != 0)
            throw new ArgumentException(
                $"The frame must hold a whole number of 10 ms periods; it holds {frame.SamplesPerChannel} samples per channel at {frame.SampleRate} Hz with {frame.NumChannels} channels.",
                nameof(frame));

        // Serializes calls on the one native handle and keeps Dispose from releasing it while a
        // frame is in flight.
        lock (_lock)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(AudioProcessingModule));

            string error;
            // Pins the array so the native engine can read and overwrite the samples through the
            // raw address. The address is only valid inside this block, so the request must finish
            // here.
            fixed (short* pointer = data)
            {
                var pointerValue = (ulong)pointer;
                // The size is in bytes, two per 16-bit sample: 1920 samples give 3840 bytes.
                var byteSize = (uint)(total * sizeof(short));
                var sampleRate = (uint)frame.SampleRate;
                var channels = (uint)frame.NumChannels;

                error = reverse
                    ? FfiClient.Instance.SendRequest(new FfiRequest
                    {
                        ApmProcessReverseStream = new ApmProcessReverseStreamRequest
                        {
                            ApmHandle = _handle.HandleId,
                            DataPtr = pointerValue,
                            Size = byteSize,
                            SampleRate = sampleRate,
                            NumChannels = channels,
                        },
                    }).ApmProcessReverseStream.Error
                    : FfiClient.Instance.SendRequest(new FfiRequest
                    {
                        ApmProcessStream = new ApmProcessStreamRequest
                        {
                            ApmHandle = _handle.HandleId,
                            DataPtr = pointerValue,
                            Size = byteSize,
                            SampleRate = sampleRate,
                            NumChannels = channels,
                        },
                    }).ApmProcessStream.Error;
            }
            ThrowIfError(error);
        }
    }

    private static void ThrowIfError(string error)
    {
        // A null or empty error string means success.
        if (!string.IsNullOrEmpty(error))
            throw new InvalidOperationException("Audio processing failed: " + error);
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed)
                return;
            // Set before releasing the handle, so a second Dispose returns early and later calls
            // throw.
            _disposed = true;
            _handle.Dispose();
        }
        GC.SuppressFinalize(this);
    }
}
