// Stand-in for SelvaTo's native engine: the sample and pixel conversions it does between what a
// source captures and what a stream asks for.
using SelvaTo.Proto;

namespace SelvaToFfi;

public static class Media
{
    /// <summary>Interleaved 16-bit PCM to another rate (nearest sample) and channel count (mixed down or copied up).</summary>
    public static short[] Resample(short[] input, int inChannels, int inRate, int outChannels, int outRate)
    {
        inChannels = Math.Max(inChannels, 1); outChannels = Math.Max(outChannels, 1);
        var inFrames = input.Length / inChannels;
        var outFrames = (int)((long)inFrames * outRate / Math.Max(inRate, 1));
        var output = new short[outFrames * outChannels];
        for (var i = 0; i < outFrames; i++)
        {
            var src = (int)((long)i * inRate / Math.Max(outRate, 1)) * inChannels;
            var sum = 0;
            for (var c = 0; c < inChannels; c++) sum += input[src + c];
            for (var c = 0; c < outChannels; c++)
                output[i * outChannels + c] = outChannels == inChannels ? input[src + c] : (short)(sum / inChannels);
        }
        return output;
    }

    public static int Size(VideoBufferType type, int w, int h)
    {
        int luma = w * h, chroma = (w + 1) / 2 * ((h + 1) / 2);
        return type switch
        {
            VideoBufferType.Rgba or VideoBufferType.Bgra => luma * 4,
            VideoBufferType.I420 => luma + 2 * chroma,
            VideoBufferType.I420A => 2 * luma + 2 * chroma,
            VideoBufferType.Nv12 => luma + 2 * chroma,
            _ => throw new InvalidOperationException($"unsupported buffer type {type}"),
        };
    }

    public static byte[] ToRgba(VideoBufferType type, int w, int h, byte[] data)
    {
        if (type == VideoBufferType.Rgba) return data[..(w * h * 4)];
        var rgba = new byte[w * h * 4];
        if (type == VideoBufferType.Bgra) { SwapRedBlue(data, rgba); return rgba; }
        int luma = w * h, chroma = (w + 1) / 2 * ((h + 1) / 2), cw = (w + 1) / 2;
        for (var y = 0; y < h; y++)
        for (var x = 0; x < w; x++)
        {
            int c = y / 2 * cw + x / 2, u, v;
            if (type == VideoBufferType.Nv12) { u = data[luma + 2 * c]; v = data[luma + 2 * c + 1]; }
            else { u = data[luma + c]; v = data[luma + chroma + c]; }
            int Y = data[y * w + x] - 16, U = u - 128, V = v - 128, o = (y * w + x) * 4;
            rgba[o] = Clamp((298 * Y + 409 * V + 128) >> 8);
            rgba[o + 1] = Clamp((298 * Y - 100 * U - 208 * V + 128) >> 8);
            rgba[o + 2] = Clamp((298 * Y + 516 * U + 128) >> 8);
            rgba[o + 3] = type == VideoBufferType.I420A ? data[luma + 2 * chroma + y * w + x] : (byte)255;
        }
        return rgba;
    }

    public static byte[] FromRgba(VideoBufferType type, int w, int h, byte[] rgba)
    {
        if (type == VideoBufferType.Rgba) return rgba;
        var output = new byte[Size(type, w, h)];
        if (type == VideoBufferType.Bgra) { SwapRedBlue(rgba, output); return output; }
        int luma = w * h, chroma = (w + 1) / 2 * ((h + 1) / 2), cw = (w + 1) / 2;
        for (var y = 0; y < h; y++)
        for (var x = 0; x < w; x++)
        {
            int o = (y * w + x) * 4, r = rgba[o], g = rgba[o + 1], b = rgba[o + 2];
            output[y * w + x] = Clamp(((66 * r + 129 * g + 25 * b + 128) >> 8) + 16);
            if (type == VideoBufferType.I420A) output[luma + 2 * chroma + y * w + x] = rgba[o + 3];
            if (x % 2 != 0 || y % 2 != 0) continue;
            int c = y / 2 * cw + x / 2;
            var u = Clamp(((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128);
            var v = Clamp(((112 * r - 94 * g - 18 * b + 128) >> 8) + 128);
            if (type == VideoBufferType.Nv12) { output[luma + 2 * c] = u; output[luma + 2 * c + 1] = v; }
            else { output[luma + c] = u; output[luma + chroma + c] = v; }
        }
        return output;
    }

    private static void SwapRedBlue(byte[] from, byte[] to)
    {
        for (var i = 0; i + 3 < to.Length; i += 4)
        {
            to[i] = from[i + 2]; to[i + 1] = from[i + 1]; to[i + 2] = from[i]; to[i + 3] = from[i + 3];
        }
    }

    private static byte Clamp(int v) => (byte)Math.Clamp(v, 0, 255);
}
