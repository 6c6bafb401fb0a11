/*
 * Turns a decoded video frame into a byte array of width × height × 4 bytes in B, G, R, A order.
 * It returns null when a dimension is not positive, the buffer type is unsupported or the planes
 * are too short. For BGRA the frame's own bytes are returned as they are. The RGBA and YUV paths
 * first check buffer lengths against the given dimensions, then fill a new array. The YUV paths
 * read one chroma sample for each 2×2 block of pixels and write full alpha.
 */
using System.Linq;
using SelvaTo.Proto;
using SelvaTo.Rtc;

namespace Jalderia.App;

/// <summary>
/// Boundary conversion from a selvato-rtc <see cref="VideoFrame"/> to tightly packed
/// BGRA — the pixel format WinUI's <see cref="Microsoft.UI.Xaml.Media.Imaging.SoftwareBitmapSource"/>
/// consumes via <c>SetBitmapAsync(..., BitmapAlphaMode.Premultiplied)</c>. Underlying
/// data stays in .NET as byte[]; nothing else in the app touches frame buffers.
///
/// BGRA passes through, RGBA is channel-reordered on write, and I420 / I420A / NV12
/// use BT.601 video-range maths with chroma upsampled 2×2.
/// </summary>
internal static class FrameConverter
{
    public static byte[]? ToBgra(VideoFrame frame, int width, int height)
    {
        if (width <= 0 || height <= 0)
        {
            return null;
        }
        var pixelCount = width * height;
        var bgraLength = pixelCount * 4;

        switch (frame.Type)
        {
            case VideoBufferType.Bgra:
                // BGRA already matches the output layout, so the frame's bytes are returned
                // directly.
                return frame.DataBytes;
            case VideoBufferType.Rgba:
            {
                var rgba = frame.DataBytes;
                if (rgba == null || rgba.Length < bgraLength)
                {
                    return null;
                }
                var bgra = new byte[bgraLength];
                // Swapping bytes 0 and 2 of each 4-byte pixel turns R,G,B,A into B,G,R,A. Only the
                // first width*height pixels are copied, even if the source is longer.
                for (var i = 0; i < bgraLength; i += 4)
                {
                    bgra[i] = rgba[i + 2]; // B <- R
                    bgra[i + 1] = rgba[i + 1]; // G -> G
                    bgra[i + 2] = rgba[i]; // R <- B
                    bgra[i + 3] = rgba[i + 3]; // A -> A
                }
                return bgra;
            }
            case VideoBufferType.I420:
            case VideoBufferType.I420A:
            {
                var yPlane = frame.GetPlane(0);
                var uPlane = frame.GetPlane(1);
                var vPlane = frame.GetPlane(2);
                if (yPlane == null || uPlane == null || vPlane == null)
                {
                    return null;
                }
                var y = yPlane.ToArray();
                var u = uPlane.ToArray();
                var v = vPlane.ToArray();
                if (y.Length < pixelCount)
                {
                    return null;
                }
                // Chroma planes are half size rounded up, so odd sizes keep a sample for the last
                // column and row. For example, width 5 and height 3 need 3 × 2 = 6 bytes in each
                // of U and V.
                var chromaWidth = (width + 1) / 2;
                var chromaHeight = (height + 1) / 2;
                if (u.Length < chromaWidth * chromaHeight || v.Length < chromaWidth * chromaHeight)
                {
                    return null;
                }
                var bgra = new byte[bgraLength];
                for (var row = 0; row < height; row++)
                {
                    var yRow = row * width;
                    // Integer halving maps two luma rows onto one chroma row. With width 8 (chroma
                    // width 4), pixel row 3, column 5 reads chroma index (3/2)*4 + 5/2 = 6.
                    var chromaRow = (row / 2) * chromaWidth;
                    for (var col = 0; col < width; col++)
                    {
                        var yy = y[yRow + col];
                        var cb = u[chromaRow + col / 2] - 128;
                        var cr = v[chromaRow + col / 2] - 128;
                        // Luma is offset from the black level 16 and clamped at 0. The
                        // coefficients are fixed-point, scaled by 256, with +128 for rounding
                        // before the shift. For example, Y=235 with U=V=128 gives c=219 and
                        // r=(298*219+128)>>8=255, so white comes out as 255,255,255.
                        var c = yy - 16;
                        if (c < 0) c = 0;
                        var r = (298 * c + 409 * cr + 128) >> 8;
                        var g = (298 * c - 100 * cb - 208 * cr + 128) >> 8;
                        var b = (298 * c + 516 * cb + 128) >> 8;
                        var i = (yRow + col) * 4;
                        // Saturated colours can push a result outside 0..255, so each channel is
                        // clamped before the byte cast.
                        bgra[i] = (byte)(b < 0 ? 0 : b > 255 ? 255 : b);
                        bgra[i + 1] = (byte)(g < 0 ? 0 : g > 255 ? 255 : g);
                        bgra[i + 2] = (byte)(r < 0 ? 0 : r > 255 ? 255 : r);
                        bgra[i + 3] = 255;
                    }
                }
                return bgra;
            }
            case VideoBufferType.Nv12:
            {
                var data = frame.DataBytes;
                var halfWidth = (width + 1) / 2;
                // NV12 is a single buffer: width*height luma bytes followed by interleaved U,V
                // pairs. It must hold at least one and a half times the pixel count.
                if (data == null || data.Length < pixelCount + pixelCount / 2)
                {
                    return null;
                }
                var bgra = new byte[bgraLength];
                var uvBase = pixelCount;
                var uvStep = halfWidth * 2;
                for (var row = 0; row < height; row++)
                {
                    var yRow = row * width;
                    // Each chroma row holds halfWidth U,V pairs, which is 2*halfWidth bytes. With
                    // width 4 and height 2, pixel row 1, column 3 reads U at byte 10 and V at byte
                    // 11.
                    var uvRow = uvBase + (row / 2) * uvStep;
                    for (var col = 0; col < width; col++)
                    {
                        var yy = data[yRow + col];
                        var uvIndex = uvRow + (col / 2) * 2;
                        var u = data[uvIndex] - 128;
                        var v = data[uvIndex + 1] - 128;
                        var c = yy - 16;
                        if (c < 0) c = 0;
                        var r = (298 * c + 409 * v + 128) >> 8;
                        var g = (298 * c - 100 * u - 208 * v + 128) >> 8;
                        var b = (298 * c + 516 * u + 128) >> 8;
                        var i = (yRow + col) * 4;
                        bgra[i] = (byte)(b < 0 ? 0 : b > 255 ? 255 : b);
                        bgra[i + 1] = (byte)(g < 0 ? 0 : g > 255 ? 255 : g);
                        bgra[i + 2] = (byte)(r < 0 ? 0 : r > 255 ? 255 : r);
                        bgra[i + 3] = 255;
                    }
                }
                return bgra;
            }
            default:
                // Any other buffer type is not supported: skip the frame.
                return null;
        }
    }
}
