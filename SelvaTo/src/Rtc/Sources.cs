/*
 * Carries audio and video frames to the engine's capture sources. AudioSource and VideoSource each
 * create their engine source with a synchronous request when constructed and own the returned
 * handle. Audio capture is asynchronous: the sample array is pinned, its address is sent, and the
 * pin lasts until the engine's callback. Video capture is synchronous and pins the bytes only for
 * the duration of SendRequest. VideoFrame also slices single planes out of planar buffers.
 */
using System.Runtime.InteropServices;
using SelvaTo.Proto;
using SelvaTo.Rtc.Internal;

namespace SelvaTo.Rtc;

/// <summary>16-bit interleaved PCM.</summary>
public sealed class AudioFrame(short[] data, int sampleRate, int numChannels, int samplesPerChannel)
{
    public short[] Data { get; } = data;
    public int SampleRate { get; } = sampleRate;
    public int NumChannels { get; } = numChannels;
    public int SamplesPerChannel { get; } = samplesPerChannel;
}

/// <summary>One picture in one of the engine's buffer types.</summary>
public sealed class VideoFrame(int width, int height, VideoBufferType type, byte[] data)
{
    public int Width { get; } = width;
    public int Height { get; } = height;
    public VideoBufferType Type { get; } = type;
    public byte[]? DataBytes { get; } = data;

    /// <summary>
    /// A plane of a planar frame, packed: I420 Y, U, V (and A for I420A); NV12 Y, UV. Null when the
    /// buffer type has no such plane or the buffer is too short for it.
    /// </summary>
    public byte[]? GetPlane(int index)
    {
        if (DataBytes is not { } data) return null;
        // Chroma planes are half size in each direction, rounded up. A 5×3 I420 frame has luma 15
        // and chroma 3×2 = 6, so U starts at 15, V at 21, and the whole frame needs 27 bytes. NV12
        // keeps U and V interleaved in one plane of twice the chroma size.
        int luma = Width * Height, chroma = (Width + 1) / 2 * ((Height + 1) / 2);
        (int Offset, int Length)? plane = (Type, index) switch
        {
            (VideoBufferType.I420 or VideoBufferType.I420A, 0) => (0, luma),
            (VideoBufferType.I420 or VideoBufferType.I420A, 1) => (luma, chroma),
            (VideoBufferType.I420 or VideoBufferType.I420A, 2) => (luma + chroma, chroma),
            (VideoBufferType.I420A, 3) => (luma + 2 * chroma, luma),
            (VideoBufferType.Nv12, 0) => (0, luma),
            (VideoBufferType.Nv12, 1) => (luma, 2 * chroma),
            _ => null,
        };
        // A short buffer gives null rather than a partial plane. For example, 26 bytes for the 5×3
        // I420 frame give null for V (21 + 6 > 26) but still return Y and U.
        if (plane is not { } p || p.Offset + p.Length > data.Length) return null;
        // Returns a copy, so changing the result leaves DataBytes as it was.
        return data.AsSpan(p.Offset, p.Length).ToArray();
    }
}

public sealed class AudioSource
{
    public AudioSource(int sampleRate, int numChannels, int queueSizeMs = 1000)
    {
        // An engine error throws from SendRequest, and no source is made.
        Handle = FfiHandle.FromId(FfiClient.Instance.SendRequest(new FfiRequest
        {
            NewAudioSource = new NewAudioSourceRequest { SampleRate = (uint)sampleRate, NumChannels = (uint)numChannels, QueueSizeMs = (uint)queueSizeMs },
        }).NewAudioSource.Handle.Id);
    }

    internal FfiHandle Handle { get; }

    /// <summary>Hands one frame to the engine; completes when the engine has taken it.</summary>
    public async Task CaptureFrameAsync(AudioFrame frame)
    {
        var client = FfiClient.Instance;
        // The same id goes into the request and into RequestAsync, which waits for the matching
        // callback.
        var id = client.NextAsyncId();
        // The samples stay pinned until the engine's callback, since it reads them by address.
        var pin = GCHandle.Alloc(frame.Data, GCHandleType.Pinned);
        // The pin is freed only after RequestAsync returns or throws, that is after the engine's
        // callback or a failed send.
        try
        {
            await client.RequestAsync(new FfiRequest
            {
                CaptureAudioFrame = new CaptureAudioFrameRequest
                {
                    RequestAsyncId = id, SourceHandle = Handle.HandleId,
                    Buffer = new AudioFrameBufferInfo
                    {
                        DataPtr = (ulong)pin.AddrOfPinnedObject(), NumChannels = (uint)frame.NumChannels,
                        SampleRate = (uint)frame.SampleRate, SamplesPerChannel = (uint)frame.SamplesPerChannel,
                    },
                },
            }, id);
        }
        finally { pin.Free(); }
    }
}

public sealed class VideoSource
{
    public VideoSource(int width, int height)
    {
        Handle = FfiHandle.FromId(FfiClient.Instance.SendRequest(new FfiRequest
        {
            NewVideoSource = new NewVideoSourceRequest { Resolution = new VideoSourceResolution { Width = (uint)width, Height = (uint)height } },
        }).NewVideoSource.Handle.Id);
    }

    internal FfiHandle Handle { get; }

    public unsafe void CaptureFrame(VideoFrame frame, long timestampUs = 0, VideoRotation rotation = VideoRotation._0)
    {
        // Frames with null data are refused before any engine call.
        var data = frame.DataBytes ?? throw new ArgumentException("The frame has no data", nameof(frame));
        // The address sent is valid only until SendRequest returns, since fixed unpins the bytes
        // when this block ends.
        fixed (byte* p = data)
        {
            FfiClient.Instance.SendRequest(new FfiRequest
            {
                CaptureVideoFrame = new CaptureVideoFrameRequest
                {
                    SourceHandle = Handle.HandleId, TimestampUs = timestampUs, Rotation = rotation,
                    Buffer = new VideoBufferInfo
                    {
                        Type = frame.Type, Width = (uint)frame.Width, Height = (uint)frame.Height,
                        DataPtr = (ulong)p, DataLen = (ulong)data.Length,
                    },
                },
            });
        }
    }
}
