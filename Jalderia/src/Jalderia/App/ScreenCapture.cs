/*
 * Lists the monitors and top-level windows that can be shared, each with a small GDI thumbnail,
 * and streams live frames from the chosen one. ScreenSources.Enumerate builds CaptureTarget
 * entries. CreateItem turns a chosen entry's handle into a GraphicsCaptureItem through the capture
 * interop factory. A ScreenCapture built from that item starts capturing in its constructor, drops
 * frames that come faster than its rate limit, swaps BGRA to RGBA and raises Frame until Dispose
 * stops the session and frees the device.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using WinRT;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Microsoft.Graphics.Canvas;

namespace Jalderia.App;

/// <summary>
/// Captures frames from a screen or window via Windows.Graphics.Capture and emits RGBA buffers.
/// </summary>
public sealed class ScreenCapture : IDisposable
{
    private readonly CanvasDevice _device;
    private readonly Direct3D11CaptureFramePool _pool;
    private readonly GraphicsCaptureSession _session;
    private bool _disposed;
    /// <summary>
    /// Starting at MinValue lets the first frame always pass the rate check.
    /// </summary>
    private DateTime _lastFrame = DateTime.MinValue;
    /// <summary>
    /// The size the pool's buffers were last created at, compared with each frame's content size to
    /// detect a resize.
    /// </summary>
    private Windows.Graphics.SizeInt32 _poolSize;

    /// <summary>
    /// Width and Height keep the item size from construction and are not updated on resize. Frame
    /// reports the current size.
    /// </summary>
    public int Width { get; }
    public int Height { get; }

    /// <summary>RGBA, width*height*4 bytes.</summary>
    public event Action<byte[], int, int>? Frame;

    public ScreenCapture(GraphicsCaptureItem item, int maxFps = 10)
    {
        Width = item.Size.Width;
        Height = item.Size.Height;
        // Example: maxFps 10 gives 1000/10 = 100 ms, and maxFps 0 or less counts as 1, giving 1000
        // ms. Above 1000 the division yields 0, and the outer Max keeps the interval at 1 ms.
        MinFrameInterval = TimeSpan.FromMilliseconds(Math.Max(1, 1000 / Math.Max(1, maxFps)));

        _device = new CanvasDevice();
        // A free-threaded pool raises FrameArrived on a worker thread, so Frame handlers run
        // there, not on the UI thread.
        _pool = Direct3D11CaptureFramePool.CreateFreeThreaded(
            _device,
            DirectXPixelFormat.B8G8R8A8UIntNormalized,
            2,
            item.Size);
        _poolSize = item.Size;
        _session = _pool.CreateCaptureSession(item);
        _pool.FrameArrived += OnFrameArrived;
        _session.StartCapture();
    }

    private TimeSpan MinFrameInterval { get; }

    private void OnFrameArrived(Direct3D11CaptureFramePool sender, object args)
    {
        if (_disposed) return;
        // Disposing the frame when the handler ends hands its buffer back to the two-buffer pool.
        using var frame = sender.TryGetNextFrame();
        if (frame is null) return;
        var now = DateTime.UtcNow;
        // A frame that comes too soon is still taken from the pool and released, just not
        // converted. _lastFrame moves only for frames that are emitted.
        if (now - _lastFrame < MinFrameInterval) return;
        _lastFrame = now;

        try
        {
            // A resized window: the pool is made again at its new size, so the frames after this
            // one carry the whole window.
            if (frame.ContentSize.Width != _poolSize.Width || frame.ContentSize.Height != _poolSize.Height)
            {
                _poolSize = frame.ContentSize;
                // Recreate affects later frames only. The current frame is still converted below,
                // at whatever size it has.
                sender.Recreate(_device, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, _poolSize);
            }
            using var bitmap = CanvasBitmap.CreateFromDirect3D11Surface(_device, frame.Surface);
            byte[] bytes = bitmap.GetPixelBytes();
            // Size is read from the bitmap, not Width/Height, because after a resize the frames
            // differ from the size fixed at construction.
            int w = (int)bitmap.SizeInPixels.Width;
            int h = (int)bitmap.SizeInPixels.Height;

            // Win2D pixel bytes are B8G8R8A8; swap to R8G8B8A8 with A=255.
            byte[] rgba = new byte[bytes.Length];
            // The i + 3 bound stops at the last whole pixel. Example: source bytes B=10, G=20,
            // R=30 come out as R=30, G=20, B=10.
            for (int i = 0; i + 3 < bytes.Length; i += 4)
            {
                rgba[i] = bytes[i + 2];
                rgba[i + 1] = bytes[i + 1];
                rgba[i + 2] = bytes[i];
                rgba[i + 3] = 255;
            }
            // Subscribers run inside the try, so an exception thrown by a handler is swallowed
            // like a conversion error and the next frame proceeds normally.
            Frame?.Invoke(rgba, w, h);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Repeated calls return at once. The flag is set first so a handler entering afterwards
    /// returns early. Then the event is unhooked and the session, pool and device are disposed in
    /// reverse order of creation, each in its own try so one failure does not skip the rest.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _pool.FrameArrived -= OnFrameArrived; } catch { }
        try { _session.Dispose(); } catch { }
        try { _pool.Dispose(); } catch { }
        try { _device.Dispose(); } catch { }
    }
}

/// <summary>An item you can share — a monitor or a window — with a small preview thumbnail.</summary>
public sealed class CaptureTarget
{
    public string Name { get; init; } = "";

    /// <summary>An HMONITOR for a screen, or an HWND for a window.</summary>
    public nint Handle { get; init; }

    public bool IsWindow { get; init; }
    public int ProcessId { get; init; }
    /// <summary>
    /// The size when the list was built: the monitor rectangle, or the window rectangle as
    /// GetWindowRect reports it.
    /// </summary>
    public int Width { get; init; }
    public int Height { get; init; }

    /// <summary>BGRA pixels, 32-bit, top-down.</summary>
    public byte[]? ThumbnailBgra { get; init; }

    /// <summary>
    /// Thumbnail dimensions fit within 320×180. Both are 0 and the array is empty when no thumbnail
    /// could be captured.
    /// </summary>
    public int ThumbWidth { get; init; }
    public int ThumbHeight { get; init; }
}

/// <summary>Enumerates shareable screens and windows.</summary>
public static class ScreenSources
{
    /// <summary>
    /// The bounding box that Scale fits every thumbnail into.
    /// </summary>
    private const int ThumbW = 320, ThumbH = 180;
    private const int GWL_EXSTYLE = -20;
    private const long WS_EX_TOOLWINDOW = 0x80L;
    private const int DWMWA_CLOAKED = 14;
    private const uint PW_RENDERFULLCONTENT = 2;
    private const uint SRCCOPY = 0x00CC0020;
    private static readonly Guid GraphicsCaptureItemIid = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");

    /// <summary>
    /// Declared so CreateItem can read its GUID. Its methods are reached through the vtable helpers
    /// below, whose slot numbers follow this declaration order.
    /// </summary>
    [ComImport, Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IGraphicsCaptureItemInterop
    {
        [PreserveSig]
        int CreateForWindow(nint window, ref Guid iid, out nint item);

        [PreserveSig]
        int CreateForMonitor(nint monitor, ref Guid iid, out nint item);
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int CreateForWindowFn(nint self, nint window, ref Guid iid, out nint item);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int CreateForMonitorFn(nint self, nint monitor, ref Guid iid, out nint item);

    private delegate bool MonitorEnumProc(nint monitor, nint hdc, ref NativeRect rect, nint data);
    private delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);
    [DllImport("user32.dll")] private static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc callback, nint data);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")] private static extern int GetWindowTextLength(nint hwnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(nint hwnd, char[] text, int max);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hwnd, out NativeRect rect);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out int pid);
    [DllImport("user32.dll")] private static extern nint GetWindowLongPtr(nint hwnd, int index);
    [DllImport("user32.dll")] private static extern nint GetDC(nint hwnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(nint hwnd, nint dc);
    [DllImport("user32.dll")] private static extern bool PrintWindow(nint hwnd, nint hdc, uint flags);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint hwnd, int attr, ref int value, int size);
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleBitmap(nint dc, int w, int h);
    [DllImport("gdi32.dll")] private static extern nint SelectObject(nint dc, nint obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(nint dc);
    [DllImport("gdi32.dll")] private static extern bool BitBlt(nint dest, int x, int y, int w, int h, nint src, int sx, int sy, uint rop);
    [DllImport("combase.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int WindowsCreateString([MarshalAs(UnmanagedType.LPWStr)] string source, int length, out nint hstring);
    [DllImport("combase.dll", ExactSpelling = true)]
    private static extern int WindowsDeleteString(nint hstring);
    [DllImport("combase.dll", ExactSpelling = true)]
    private static extern int RoGetActivationFactory(nint activatableClassId, ref Guid iid, out nint factory);

    [DllImport("gdi32.dll")]
    private static extern int GetDIBits(nint dc, nint bitmap, uint start, uint lines, [Out] byte[] bits, ref BitmapInfo info, uint usage);

    /// <summary>
    /// The header plus one colour entry, the layout GetDIBits takes. At 32 bits per pixel no
    /// palette is read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfo { public BitmapInfoHeader Header; public uint Colors; }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public int Size, Width, Height;
        public short Planes, BitCount;
        public int Compression, SizeImage, XPelsPerMeter, YPelsPerMeter, ClrUsed, ClrImportant;
    }

    /// <summary>
    /// Both enumerations share one screen DC, which is released in finally even if a callback
    /// throws. Monitors are listed first, then windows in the order EnumWindows reports them.
    /// </summary>
    public static List<CaptureTarget> Enumerate()
    {
        var targets = new List<CaptureTarget>();
        int ownPid = Environment.ProcessId;
        var screenDc = GetDC(nint.Zero);

        try
        {
            // Monitors first.
            int monitorIndex = 1;
            // monitorIndex advances only for monitors that are kept, so labels run "Display 1
            // (1920×1080)", "Display 2 …" without gaps.
            EnumDisplayMonitors(nint.Zero, nint.Zero, (nint monitor, nint _, ref NativeRect rect, nint _) =>
            {
                int width = rect.Right - rect.Left, height = rect.Bottom - rect.Top;
                if (width > 0 && height > 0)
                {
                    var (thumb, tw, th) = CaptureRegion(screenDc, rect.Left, rect.Top, width, height);
                    targets.Add(new CaptureTarget
                    {
                        Name = $"Display {monitorIndex++}  ({width}×{height})",
                        Handle = monitor,
                        IsWindow = false,
                        Width = width,
                        Height = height,
                        ThumbnailBgra = thumb,
                        ThumbWidth = tw,
                        ThumbHeight = th,
                    });
                }
                return true;
            }, nint.Zero);

            // A window is skipped if it is hidden, untitled, cloaked, a tool window, owned by this
            // process, has an unreadable rectangle, is smaller than 80×60, or has a title that is
            // only whitespace. Every path returns true, so one skipped window never ends the
            // enumeration.
            EnumWindows((hwnd, _) =>
            {
                if (!IsWindowVisible(hwnd) || GetWindowTextLength(hwnd) == 0) return true;
                if (IsCloaked(hwnd)) return true;
                if ((GetWindowLongPtr(hwnd, GWL_EXSTYLE).ToInt64() & WS_EX_TOOLWINDOW) != 0) return true;
                GetWindowThreadProcessId(hwnd, out int pid);
                if (pid == ownPid) return true;
                if (!GetWindowRect(hwnd, out NativeRect rect)) return true;
                int width = rect.Right - rect.Left, height = rect.Bottom - rect.Top;
                if (width < 80 || height < 60) return true;
                string title = GetWindowTitle(hwnd);
                if (string.IsNullOrWhiteSpace(title)) return true;
                var (thumb, tw, th) = CaptureWindow(hwnd, screenDc, rect);
                targets.Add(new CaptureTarget
                {
                    Name = title,
                    Handle = hwnd,
                    IsWindow = true,
                    ProcessId = pid,
                    Width = width,
                    Height = height,
                    ThumbnailBgra = thumb,
                    ThumbWidth = tw,
                    ThumbHeight = th,
                });
                return true;
            }, nint.Zero);
        }
        finally
        {
            ReleaseDC(nint.Zero, screenDc);
        }
        return targets;
    }

    /// <summary>
    /// Gets the GraphicsCaptureItem activation factory as the interop interface and asks it for an
    /// item for the target's window or monitor handle. A failing HRESULT from the factory lookup or
    /// from the create call throws. The HSTRING and the factory pointer are released in finally
    /// blocks, in reverse order of acquisition.
    /// </summary>
    public static GraphicsCaptureItem CreateItem(CaptureTarget target)
    {
        var interopIid = typeof(IGraphicsCaptureItemInterop).GUID;
        const string className = "Windows.Graphics.Capture.GraphicsCaptureItem";
        // RoGetActivationFactory takes the class name as an HSTRING, which the outer finally
        // deletes.
        WindowsCreateString(className, className.Length, out nint classId);
        try
        {
            Marshal.ThrowExceptionForHR(RoGetActivationFactory(classId, ref interopIid, out nint factory));
            try
            {
                var itemIid = GraphicsCaptureItemIid;
                int hr = target.IsWindow
                    ? CallCreateForWindow(factory, target.Handle, ref itemIid, out nint itemPointer)
                    : CallCreateForMonitor(factory, target.Handle, ref itemIid, out itemPointer);
                Marshal.ThrowExceptionForHR(hr);
                // FromAbi wraps the returned pointer as the projected object with a reference of
                // its own, so the one the factory handed out is released.
                try { return MarshalInspectable<GraphicsCaptureItem>.FromAbi(itemPointer); }
                finally { Marshal.Release(itemPointer); }
            }
            finally
            {
                Marshal.Release(factory);
            }
        }
        finally
        {
            WindowsDeleteString(classId);
        }
    }

    // IGraphicsCaptureItemInterop: IUnknown methods occupy vtable slots 0-2.
    private static int CallCreateForWindow(nint factory, nint hwnd, ref Guid iid, out nint item)
    {
        // In a 64-bit process slot 3, CreateForWindow, lies 3 × 8 = 24 bytes into the vtable. The
        // factory pointer is passed as the explicit first argument.
        var vtable = Marshal.ReadIntPtr(factory);
        var fn = Marshal.GetDelegateForFunctionPointer<CreateForWindowFn>(Marshal.ReadIntPtr(vtable, 3 * nint.Size));
        return fn(factory, hwnd, ref iid, out item);
    }

    private static int CallCreateForMonitor(nint factory, nint monitor, ref Guid iid, out nint item)
    {
        var vtable = Marshal.ReadIntPtr(factory);
        // Slot 4 is CreateForMonitor, 32 bytes in for a 64-bit process.
        var fn = Marshal.GetDelegateForFunctionPointer<CreateForMonitorFn>(Marshal.ReadIntPtr(vtable, 4 * nint.Size));
        return fn(factory, monitor, ref iid, out item);
    }

    /// <summary>
    /// PrintWindow is tried first; it asks the window to draw itself into the memory DC. If it
    /// reports failure, the window's rectangle is copied from the screen instead, which shows
    /// whatever covers the window there. If both fail, the result is an empty array at 0×0.
    /// </summary>
    private static (byte[] bgra, int w, int h) CaptureWindow(nint hwnd, nint screenDc, NativeRect rect)
    {
        int w = Math.Max(1, rect.Right - rect.Left), h = Math.Max(1, rect.Bottom - rect.Top);
        var image = CaptureHdc(screenDc, w, h, destDc => PrintWindow(hwnd, destDc, PW_RENDERFULLCONTENT));
        if (image is not null) return Scale(image, w, h);
        var full = CaptureHdc(screenDc, w, h, destDc => BitBlt(destDc, 0, 0, w, h, screenDc, rect.Left, rect.Top, SRCCOPY));
        return full is null ? ([], 0, 0) : Scale(full, w, h);
    }

    private static (byte[] bgra, int w, int h) CaptureRegion(nint screenDc, int x, int y, int w, int h)
    {
        var image = CaptureHdc(screenDc, w, h, destDc => BitBlt(destDc, 0, 0, w, h, screenDc, x, y, SRCCOPY));
        return image is null ? ([], 0, 0) : Scale(image, w, h);
    }

    /// <summary>
    /// Creates a memory DC and a screen-compatible bitmap, lets draw paint into them, then reads
    /// the pixels back with GetDIBits. It returns null when draw returns false or GetDIBits reads
    /// no lines. In the finally block the original bitmap is selected back before the new one is
    /// deleted, because GDI does not delete a bitmap that is still selected into a DC.
    /// </summary>
    private static byte[]? CaptureHdc(nint screenDc, int w, int h, Func<nint, bool> draw)
    {
        var memoryDc = CreateCompatibleDC(screenDc);
        var bitmap = CreateCompatibleBitmap(screenDc, w, h);
        var oldBitmap = SelectObject(memoryDc, bitmap);
        try
        {
            if (!draw(memoryDc)) return null;
            // A negative height requests top-down rows. With 32 bits and compression 0
            // (uncompressed RGB), each pixel is four bytes in B, G, R order, the BGRA layout
            // CaptureTarget documents.
            var info = new BitmapInfo
            {
                Header = new BitmapInfoHeader
                {
                    Size = Marshal.SizeOf<BitmapInfoHeader>(),
                    Width = w,
                    Height = -h,
                    Planes = 1,
                    BitCount = 32,
                    Compression = 0,
                },
            };
            // At 32 bits every row is already a multiple of four bytes, so the buffer needs no row
            // padding.
            var bytes = new byte[w * h * 4];
            return GetDIBits(memoryDc, bitmap, 0, (uint)h, bytes, ref info, 0) > 0 ? bytes : null;
        }
        finally
        {
            SelectObject(memoryDc, oldBitmap);
            DeleteObject(bitmap);
            DeleteDC(memoryDc);
        }
    }

    /// <summary>
    /// Nearest-neighbour resize that fits the source inside 320×180 and keeps its aspect ratio;
    /// small sources are enlarged the same way. Example: 1920×1080 gives ratio 1/6 and 320×180,
    /// while 1280×1024 gives min(0.25, 0.17578125) and 225×180.
    /// </summary>
    private static (byte[] bgra, int w, int h) Scale(byte[] source, int width, int height)
    {
        double ratio = Math.Min((double)ThumbW / width, (double)ThumbH / height);
        int tw = Math.Max(1, (int)(width * ratio)), th = Math.Max(1, (int)(height * ratio));
        var bytes = new byte[tw * th * 4];
        for (int y = 0; y < th; y++)
        {
            // Integer division picks the source row. With height 1080 and th 180, output row 1
            // reads source row 6. Min clamps to the last row.
            int sy = Math.Min(height - 1, y * height / th);
            for (int x = 0; x < tw; x++)
            {
                int sx = Math.Min(width - 1, x * width / tw);
                int from = (sy * width + sx) * 4, to = (y * tw + x) * 4;
                bytes[to] = source[from];
                bytes[to + 1] = source[from + 1];
                bytes[to + 2] = source[from + 2];
                bytes[to + 3] = 255;
            }
        }
        return (bytes, tw, th);
    }

    private static string GetWindowTitle(nint hwnd)
    {
        int length = GetWindowTextLength(hwnd);
        if (length <= 0) return "";
        // The extra char leaves room for the terminating null that GetWindowText writes. Only the
        // count it returns is kept, so a title that got shorter between the two calls is not
        // padded.
        var text = new char[length + 1];
        int read = GetWindowText(hwnd, text, text.Length);
        return new string(text, 0, Math.Max(0, read));
    }

    /// <summary>
    /// IsWindowVisible reports DWM-cloaked windows as visible, so Enumerate checks this as well. A
    /// failed attribute call or an exception counts as not cloaked, which keeps the window in the
    /// list.
    /// </summary>
    private static bool IsCloaked(nint hwnd)
    {
        try
        {
            int cloaked = 0;
            return DwmGetWindowAttribute(hwnd, DWMWA_CLOAKED, ref cloaked, sizeof(int)) == 0 && cloaked != 0;
        }
        catch
        {
            return false;
        }
    }
}
