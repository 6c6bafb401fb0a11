using System;

namespace SelvaTo.Rtc
{
    /// <summary>
    /// A codec-encoded video frame emitted by a publisher media pipeline.
    /// Carries its own pixel dimensions, codec, frame type and timestamp.
    /// </summary>
    public class EncodedVideoFrame
    {
        public byte[] Data { get; }
        public int Width { get; }
        public int Height { get; }
        public Proto.VideoCodec Codec { get; }
        public Proto.EncodedFrameType FrameType { get; }
        public long TimestampUs { get; }
        /// <summary>
        /// Optional metadata attached to the frame when it is captured.
        /// </summary>
        public Proto.FrameMetadata Metadata { get; }

        public EncodedVideoFrame(
            byte[] data,
            int width,
            int height,
            Proto.VideoCodec codec,
            Proto.EncodedFrameType frameType,
            long timestampUs,
            Proto.FrameMetadata? metadata = null)
        {
            // Null and empty buffers are rejected here, so CaptureFrame can always pin a non-empty
            // array and pass a non-zero length.
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (data.Length == 0)
                throw new ArgumentException("Encoded frame data must not be empty", nameof(data));
            // Both dimensions must be at least 1. When both are invalid, the exception names
            // width, because width is checked first.
            if (width <= 0 || height <= 0)
                throw new ArgumentOutOfRangeException(width <= 0 ? nameof(width) : nameof(height),
                    "Encoded frame dimensions must be positive");

            // The array is stored by reference. A caller that mutates it before CaptureFrame
            // changes the bytes that get sent.
            Data = data;
            Width = width;
            Height = height;
            Codec = codec;
            FrameType = frameType;
            TimestampUs = timestampUs;
            Metadata = metadata;
        }
    }
}
