/*
 * Captures color frames from a camera through Windows MediaCapture, read as CPU bitmaps by a
 * realtime frame reader, and raises Frame with RGBA bytes and the frame's size. StartAsync must
 * finish before any frame arrives. Each accepted frame is converted to Bgra8 if needed, then its
 * bytes are reordered into RGBA with opaque alpha. Dispose sets a flag the handler checks, then
 * unhooks the handler before disposing the reader and the capture.
 */
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Graphics.Imaging;
using Windows.Security.Cryptography;

namespace Jalderia.Media;

public sealed class CameraCapture : IDisposable
{
    public event Action<byte[], int, int>? Frame; // rgba, width, height

    private MediaCapture? _capture;
    private MediaFrameReader? _reader;
    private bool _disposed;
    private DateTime _lastFrame = DateTime.MinValue;
    private TimeSpan _minInterval = TimeSpan.FromMilliseconds(66);
    public int Width { get; private set; }
    public int Height { get; private set; }

    public async Task StartAsync(int maxFps = 30, string? deviceId = null)
    {
        // Throttle per-frame allocation so payload work stays bounded.
        _minInterval = TimeSpan.FromMilliseconds(1000 / Math.Max(1, maxFps));
        _capture = new MediaCapture();
        var settings = new MediaCaptureInitializationSettings
        {
            StreamingCaptureMode = StreamingCaptureMode.Video,
            MemoryPreference = MediaCaptureMemoryPreference.Cpu,
            SharingMode = MediaCaptureSharingMode.ExclusiveControl,
        };
        if (!string.IsNullOrWhiteSpace(deviceId))
            settings.VideoDeviceId = deviceId;
        await _capture.InitializeAsync(settings);

        var frameSource = _capture.FrameSources.Values.FirstOrDefault(s => s.Info.SourceKind == MediaFrameSourceKind.Color)
            ?? throw new InvalidOperationException("No camera found");

        var format = frameSource.CurrentFormat.VideoFormat;
        // These report the source's configured format, while each event carries the size of the
        // bitmap actually delivered.
        Width = (int)format.Width;
        Height = (int)format.Height;
        _reader = await _capture.CreateFrameReaderAsync(frameSource, Windows.Media.MediaProperties.MediaEncodingSubtypes.Bgra8);
        _reader.AcquisitionMode = MediaFrameReaderAcquisitionMode.Realtime;
        _reader.FrameArrived += OnFrameArrived;
        await _reader.StartAsync();
    }

    private void OnFrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        if (_disposed) return;
        var now = DateTime.UtcNow;
        // Frames arriving sooner than the interval are dropped, not queued; _lastFrame starts at
        // MinValue, so the first frame always passes.
        if (now - _lastFrame < _minInterval) return;
        _lastFrame = now;
        try
        {
            using var frame = sender.TryAcquireLatestFrame();
            var bitmap = frame?.VideoMediaFrame?.SoftwareBitmap;
            if (bitmap == null) return;

            SoftwareBitmap? converted = null;
            if (bitmap.BitmapPixelFormat != BitmapPixelFormat.Bgra8)
            {
                converted = SoftwareBitmap.Convert(bitmap, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore);
                bitmap = converted;
            }

            int w = bitmap.PixelWidth;
            int h = bitmap.PixelHeight;

            // Sized at 4 bytes per pixel to match the Bgra8 layout that CopyToBuffer writes.
            var buffer = CryptographicBuffer.CreateFromByteArray(new byte[w * h * 4]);
            bitmap.CopyToBuffer(buffer);
            CryptographicBuffer.CopyToByteArray(buffer, out byte[] bytes);
            byte[] rgba = new byte[bytes.Length];
            // Each pixel's blue and red bytes are swapped, and alpha is set to 255 because the
            // conversion ignores alpha.
            for (int i = 0; i + 3 < bytes.Length; i += 4)
            {
                rgba[i] = bytes[i + 2];
                rgba[i + 1] = bytes[i + 1];
                rgba[i + 2] = bytes[i];
                rgba[i + 3] = 255;
            }
            Frame?.Invoke(rgba, w, h);
            converted?.Dispose();
        }
        catch { }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_reader != null)
        {
            try { _reader.FrameArrived -= OnFrameArrived; } catch { }
        }
        try { _reader?.Dispose(); } catch { }
        try { _capture?.Dispose(); } catch { }
    }
}
