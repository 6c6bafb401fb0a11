// Stand-in for Win2D (Microsoft.Graphics.Canvas), which is not served: the members that
// Jalderia's ScreenCapture calls, done with Windows' own Direct3D 11 and SoftwareBitmap APIs.
// ScreenCapture hands CanvasDevice to the capture frame pool as its IDirect3DDevice.
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Graphics.Imaging;
using WinRT;

namespace Microsoft.Graphics.Canvas;

/// <summary>
/// A hardware Direct3D 11 device. It is an IDirect3DDevice; native callers that ask it for the
/// underlying DXGI device (IDirect3DDxgiInterfaceAccess) get the real device's.
/// </summary>
public sealed class CanvasDevice : IDirect3DDevice, ICustomQueryInterface
{
    private const int D3D_DRIVER_TYPE_HARDWARE = 1;
    private const uint D3D11_CREATE_DEVICE_BGRA_SUPPORT = 0x20;
    private const uint D3D11_SDK_VERSION = 7;
    private static readonly Guid IDXGIDevice = new("54ec77fa-1377-44e6-8c32-88fd5f44c84c");
    private static readonly Guid IDirect3DDxgiInterfaceAccess = new("a9b3d012-3df2-4ee3-b8d1-8695f457d3c1");

    [DllImport("d3d11.dll")]
    private static extern int D3D11CreateDevice(nint adapter, int driverType, nint software, uint flags, nint featureLevels,
        uint featureLevelCount, uint sdkVersion, out nint device, out int featureLevel, out nint context);

    [DllImport("d3d11.dll")]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);

    private readonly nint _native;
    private readonly IDirect3DDevice _device;

    public CanvasDevice()
    {
        Marshal.ThrowExceptionForHR(D3D11CreateDevice(0, D3D_DRIVER_TYPE_HARDWARE, 0, D3D11_CREATE_DEVICE_BGRA_SUPPORT, 0, 0,
            D3D11_SDK_VERSION, out var d3d, out _, out var context));
        try
        {
            var iid = IDXGIDevice;
            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(d3d, in iid, out var dxgi));
            try { Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgi, out _native)); }
            finally { Marshal.Release(dxgi); }
            _device = MarshalInterface<IDirect3DDevice>.FromAbi(_native);
        }
        finally
        {
            Marshal.Release(context);
            Marshal.Release(d3d);
        }
    }

    public void Trim() => _device.Trim();

    public void Dispose()
    {
        _device.Dispose();
        Marshal.Release(_native);
    }

    public CustomQueryInterfaceResult GetInterface(ref Guid iid, out nint ppv)
    {
        ppv = 0;
        if (iid != IDirect3DDxgiInterfaceAccess) return CustomQueryInterfaceResult.NotHandled;
        return Marshal.QueryInterface(_native, in iid, out ppv) == 0 ? CustomQueryInterfaceResult.Handled : CustomQueryInterfaceResult.Failed;
    }
}

/// <summary>A CPU copy of a Direct3D surface, as 32-bit BGRA pixels.</summary>
public sealed class CanvasBitmap : IDisposable
{
    private readonly SoftwareBitmap _bitmap;

    private CanvasBitmap(SoftwareBitmap bitmap) => _bitmap = bitmap;

    public static CanvasBitmap CreateFromDirect3D11Surface(CanvasDevice device, IDirect3DSurface surface)
    {
        var copy = SoftwareBitmap.CreateCopyFromSurfaceAsync(surface, BitmapAlphaMode.Premultiplied).AsTask().GetAwaiter().GetResult();
        if (copy.BitmapPixelFormat == BitmapPixelFormat.Bgra8) return new CanvasBitmap(copy);
        using (copy) return new CanvasBitmap(SoftwareBitmap.Convert(copy, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied));
    }

    public BitmapSize SizeInPixels => new() { Width = (uint)_bitmap.PixelWidth, Height = (uint)_bitmap.PixelHeight };

    /// <summary>Rows packed, top-down, B G R A.</summary>
    public byte[] GetPixelBytes()
    {
        var bytes = new byte[_bitmap.PixelWidth * _bitmap.PixelHeight * 4];
        _bitmap.CopyToBuffer(bytes.AsBuffer());
        return bytes;
    }

    public void Dispose() => _bitmap.Dispose();
}
