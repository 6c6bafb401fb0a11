using System;
using SelvaTo.Proto;
using SelvaTo.Rtc.Internal;

namespace SelvaTo.Rtc
{
    /// <summary>
    /// Encoded-frame video source. Where <see cref="VideoSource"/> captures raw I420
    /// frames and hands them to libwebrtc's encoder, this source publishes frames that
    /// were already encoded by the producer - the caller pushes them via
    /// <see cref="CaptureFrame"/> and the SDK forwards the bytes to its matching
    /// native encoded video source for packetization and publish.
    /// No encoder runs on the publisher side.
    /// </summary>
    public class EncodedVideoSource : IDisposable
    {
        private readonly FfiHandle _handle;
        private bool _disposed;

        public int Width { get; }
        public int Height { get; }
        internal FfiHandle Handle => _handle;

        public EncodedVideoSource(int width, int height)
        {
            // Same positive-dimension rule as EncodedVideoFrame. It also guarantees the later uint
            // casts never wrap a negative value.
            if (width <= 0 || height <= 0)
                throw new ArgumentOutOfRangeException(width <= 0 ? nameof(width) : nameof(height),
                    "Encoded source dimensions must be positive");

            Width = width;
            Height = height;

            // The source type is set to encoded, so the native side packetizes the pushed bytes
            // instead of running an encoder.
            var resp = FfiClient.Instance.SendRequest(new FfiRequest
            {
                NewVideoSource = new NewVideoSourceRequest
                {
                    Type = VideoSourceType.VideoSourceEncoded,
                    Resolution = new VideoSourceResolution
                    {
                        Width = (uint)width,
                        Height = (uint)height,
                    },
                }
            });

            // The handle is owned by this instance and released in Dispose.
            _handle = FfiHandle.FromId(resp.NewVideoSource.Source.Handle.Id);
        }

        /// <summary>
        /// Push one encoded frame to the source. The bytes are kept alive for the
        /// duration of the FFI call via a <c>fixed</c> pin so we don't pay for a
        /// C# heap copy. Returns true if the FFI accepted the frame.
        /// </summary>
        public unsafe bool CaptureFrame(EncodedVideoFrame frame)
        {
            // The null check runs before ThrowIfDisposed, so a null frame on a disposed source
            // reports ArgumentNullException.
            if (frame == null) throw new ArgumentNullException(nameof(frame));
            ThrowIfDisposed();

            FfiResponse resp;
            // The pin lasts only inside this block. The native side may read through DataPtr only
            // during SendRequest, and the request must be sent before the block exits.
            fixed (byte* dataPtr = frame.Data)
            {
                var req = new CaptureEncodedVideoFrameRequest
                {
                    SourceHandle = _handle.HandleId,
                    Buffer = new EncodedVideoBufferInfo
                    {
                        DataPtr = (ulong)dataPtr,
                        DataLen = (ulong)frame.Data.Length,
                    },
                    Codec = frame.Codec,
                    FrameType = frame.FrameType,
                    Width = (uint)frame.Width,
                    Height = (uint)frame.Height,
                    TimestampUs = frame.TimestampUs,
                };
                // Metadata is assigned only when present. A frame without metadata leaves the
                // request field unset instead of assigning null.
                if (frame.Metadata != null)
                {
                    req.Metadata = frame.Metadata;
                }

                resp = FfiClient.Instance.SendRequest(new FfiRequest
                {
                    CaptureEncodedVideoFrame = req,
                });
            }

            // A missing response body counts as rejected rather than throwing.
            return resp.CaptureEncodedVideoFrame?.Accepted ?? false;
        }

        /// <summary>
        /// Drain pending subscriber-side hints (keyframe requests, rate adaptation)
        /// from the source. Never returns null.
        /// </summary>
        public EncodedVideoSourceFeedback TakeFeedback()
        {
            ThrowIfDisposed();
            var resp = FfiClient.Instance.SendRequest(new FfiRequest
            {
                TakeEncodedVideoSourceFeedback = new TakeEncodedVideoSourceFeedbackRequest
                {
                    SourceHandle = _handle.HandleId,
                },
            });
            // When the response carries no feedback body, the result reports no keyframe request
            // and no rate control.
            var feedback = resp.TakeEncodedVideoSourceFeedback;
            EncodedRateControl? rateControl = null;
            // RateControl is built only when the native side reported one. Otherwise callers see
            // null, not zeroed values.
            if (feedback?.RateControl != null)
            {
                rateControl = new EncodedRateControl(
                    feedback.RateControl.TargetBitrateBps,
                    feedback.RateControl.FramerateFps);
            }

            return new EncodedVideoSourceFeedback(
                feedback?.KeyframeRequested ?? false,
                rateControl);
        }

        /// <summary>
        /// The track is bound to this source, so disposing the source while the track is published
        /// invalidates the handle it relies on.
        /// </summary>
        public LocalVideoTrack CreateTrack(string name = "video")
        {
            ThrowIfDisposed();
            return LocalVideoTrack.Create(name, this);
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(EncodedVideoSource));
        }

        public void Dispose()
        {
            // Repeated Dispose calls are no-ops, so the handle is released at most once.
            if (_disposed) return;
            // The flag is set before the handle is released, so any later call fails in
            // ThrowIfDisposed even if releasing the handle throws.
            _disposed = true;
            _handle.Dispose();
        }
    }
}
