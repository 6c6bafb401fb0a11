using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using SelvaTo.Proto;
using SelvaTo.Rtc.Internal;

namespace SelvaTo.Rtc
{
    /// <summary>
    /// Information about a data track.
    /// </summary>
    public class DataTrackInfo
    {
        /// <summary>
        /// Unique identifier for the track.
        /// </summary>
        public string Sid { get; }

        /// <summary>
        /// Name of the track.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Whether the track uses end-to-end encryption.
        /// </summary>
        public bool UsesE2EE { get; }

        internal DataTrackInfo(Proto.DataTrackInfo info)
        {
            // A missing string is stored as empty, so Sid and Name are never null.
            Sid = info.Sid ?? string.Empty;
            Name = info.Name ?? string.Empty;
            UsesE2EE = info.UsesE2Ee;
        }
    }

    /// <summary>
    /// A frame received from or sent over a data track.
    /// </summary>
    public class DataTrackFrame
    {
        /// <summary>
        /// Frame payload.
        /// </summary>
        /// <remarks>
        /// Must not be empty and must not exceed 16 KiB.
        /// Any other size will fail to publish.
        /// </remarks>
        public byte[] Payload { get; }

        /// <summary>
        /// Optional user-defined 64-bit timestamp.
        /// Can be used to align frames with an external clock source
        /// or to provide a capture timestamp.
        /// </summary>
        /// <remarks>
        /// Available on both locally produced and remotely received frames.
        ///
        /// The exact semantics (units, epoch) are defined by the application.
        /// Selvato transmits the timestamp unchanged and does not attempt to
        /// synchronize clocks between peers.
        /// </remarks>
        public ulong? UserTimestamp { get; }

        /// <summary>
        /// Creates a new data track frame.
        /// </summary>
        /// <param name="payload">Frame payload. Must not be empty or exceed 16 KiB.</param>
        /// <param name="userTimestamp">Optional user-defined timestamp.</param>
        public DataTrackFrame(byte[] payload, ulong? userTimestamp = null)
        {
            // Only null is rejected here. The empty and over 16 KiB payloads described above are
            // not checked here, and fail when the frame is pushed.
            Payload = payload ?? throw new ArgumentNullException(nameof(payload));
            UserTimestamp = userTimestamp;
        }

        internal static DataTrackFrame FromProto(Proto.DataTrackFrame frame)
        {
            // The payload is copied out of the protobuf ByteString, so the frame owns its own
            // array.
            byte[] payload = frame.Payload.ToByteArray();
            // Presence is checked with HasUserTimestamp rather than by value, so a timestamp of 0
            // stays distinct from no timestamp.
            ulong? userTimestamp = frame.HasUserTimestamp
                ? frame.UserTimestamp
                : null;
            return new DataTrackFrame(payload, userTimestamp);
        }

        internal Proto.DataTrackFrame ToProto()
        {
            var proto = new Proto.DataTrackFrame
            {
                Payload = Google.Protobuf.ByteString.CopyFrom(Payload)
            };

            // The field is set only when a value exists, so the receiver's HasUserTimestamp
            // matches this frame.
            if (UserTimestamp.HasValue)
            {
                proto.UserTimestamp = UserTimestamp.Value;
            }

            return proto;
        }
    }

    /// <summary>
    /// Error returned when publishing a data track fails.
    /// </summary>
    public class PublishDataTrackException : Exception
    {
        /// <summary>
        /// Error code.
        /// </summary>
        public PublishDataTrackErrorCode Code { get; }

        internal PublishDataTrackException(PublishDataTrackErrorCode code, string message)
            : base(message)
        {
            Code = code;
        }
    }

    /// <summary>
    /// Error returned when pushing a frame to a local data track fails.
    /// </summary>
    public class PushFrameException : Exception
    {
        /// <summary>
        /// Error code.
        /// </summary>
        public LocalDataTrackTryPushErrorCode Code { get; }

        internal PushFrameException(LocalDataTrackTryPushErrorCode code, string message)
            : base(message)
        {
            Code = code;
        }
    }

    /// <summary>
    /// Error returned when subscribing to a remote data track fails.
    /// </summary>
    public class SubscribeDataTrackException : Exception
    {
        /// <summary>
        /// Error code.
        /// </summary>
        public SubscribeDataTrackErrorCode Code { get; }

        internal SubscribeDataTrackException(SubscribeDataTrackErrorCode code, string message)
            : base(message)
        {
            Code = code;
        }
    }

    /// <summary>
    /// A data track published by the local participant.
    /// </summary>
    public class LocalDataTrack : IDisposable
    {
        private readonly FfiHandle _handle;
        private bool _disposed;

        /// <summary>
        /// Information about this track. Unchanged until the track is unpublished.
        /// </summary>
        public DataTrackInfo Info { get; }

        internal LocalDataTrack(Proto.OwnedLocalDataTrack owned)
        {
            // The track takes ownership of the native handle and releases it in Dispose.
            _handle = FfiHandle.FromId(owned.Handle.Id);
            Info = new DataTrackInfo(owned.Info);
        }

        /// <summary>
        /// Pushes a frame to subscribers of the track.
        /// </summary>
        /// <exception cref="PushFrameException"></exception>
        /// <exception cref="ObjectDisposedException"></exception>
        public void TryPush(DataTrackFrame frame)
        {
            if (frame == null) throw new ArgumentNullException(nameof(frame));
            ThrowIfDisposed();

            // The request is sent synchronously. A failure is reported in the response and raised
            // as PushFrameException with the native code and message.
            var resp = FfiClient.Instance.SendRequest(new FfiRequest
            {
                LocalDataTrackTryPush = new LocalDataTrackTryPushRequest
                {
                    TrackHandle = _handle.HandleId,
                    Frame = frame.ToProto()
                }
            });

            var error = resp.LocalDataTrackTryPush?.Error;
            if (error != null)
            {
                throw new PushFrameException(error.Code, error.Message);
            }
        }

        /// <summary>
        /// Whether the track is still published.
        /// </summary>
        public bool IsPublished()
        {
            ThrowIfDisposed();
            var resp = FfiClient.Instance.SendRequest(new FfiRequest
            {
                LocalDataTrackIsPublished = new LocalDataTrackIsPublishedRequest
                {
                    TrackHandle = _handle.HandleId
                }
            });
            // A missing response is treated as not published.
            return resp.LocalDataTrackIsPublished?.IsPublished ?? false;
        }

        /// <summary>
        /// Unpublishes the local track, causing the participant to stop sending
        /// data packets associated with this track.
        /// </summary>
        public void Unpublish()
        {
            ThrowIfDisposed();
            FfiClient.Instance.SendRequest(new FfiRequest
            {
                LocalDataTrackUnpublish = new LocalDataTrackUnpublishRequest
                {
                    TrackHandle = _handle.HandleId
                }
            });
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(LocalDataTrack));
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Dispose can be called more than once, and only the first call releases the handle.
            if (_disposed) return;
            _disposed = true;
            _handle.Dispose();
        }
    }

    /// <summary>
    /// A data track published by a remote participant.
    /// </summary>
    /// <remarks>
    /// Use Subscribe to receive frames from the track.
    /// </remarks>
    public class RemoteDataTrack : IDisposable
    {
        private readonly FfiHandle _handle;
        private bool _disposed;

        /// <summary>
        /// Information about this track. Unchanged until the track is unpublished.
        /// </summary>
        public DataTrackInfo Info { get; }

        /// <summary>
        /// Identity of the participant who published the track. Unchanged until the track is unpublished.
        /// In case of multiple tracks with the same name, use the combination
        /// of identity and sid to uniquely identify a track.
        /// </summary>
        public string PublisherIdentity { get; }

        internal RemoteDataTrack(Proto.OwnedRemoteDataTrack owned)
        {
            _handle = FfiHandle.FromId(owned.Handle.Id);
            Info = new DataTrackInfo(owned.Info);
            // A missing identity is stored as empty, so PublisherIdentity is never null.
            PublisherIdentity = owned.PublisherIdentity ?? string.Empty;
        }

        /// <summary>
        /// Subscribes to the track to receive frames pushed by the remote publisher.
        /// </summary>
        /// <param name="bufferSize">Maximum number of frames to buffer internally. Optional.</param>
        /// <returns>A stream that yields received frames.</returns>
        public DataTrackStream Subscribe(uint? bufferSize = null)
        {
            ThrowIfDisposed();

            var options = new DataTrackSubscribeOptions();
            // The size is left unset when no value is given, so the native side picks the default.
            if (bufferSize.HasValue)
            {
                options.BufferSize = bufferSize.Value;
            }

            var resp = FfiClient.Instance.SendRequest(new FfiRequest
            {
                SubscribeDataTrack = new SubscribeDataTrackRequest
                {
                    TrackHandle = _handle.HandleId,
                    Options = options
                }
            });

            // The result is read without a null check and the response carries no error field. The
            // stream owns its own handle, separate from the track's.
            return new DataTrackStream(resp.SubscribeDataTrack.Stream);
        }

        /// <summary>
        /// Whether the track is still published and can be subscribed to.
        /// </summary>
        public bool IsPublished()
        {
            ThrowIfDisposed();
            var resp = FfiClient.Instance.SendRequest(new FfiRequest
            {
                RemoteDataTrackIsPublished = new RemoteDataTrackIsPublishedRequest
                {
                    TrackHandle = _handle.HandleId
                }
            });
            return resp.RemoteDataTrackIsPublished?.IsPublished ?? false;
        }

        /// <summary>
        /// Sets pipeline options for reception of frames.
        /// </summary>
        /// <param name="maxPartialFrames">
        /// Maximum number of partial frames that will be buffered while waiting for
        /// the remaining fragments. When exceeded, new partial frames will be dropped.
        /// </param>
        public void SetPipelineOptions(uint? maxPartialFrames = null)
        {
            ThrowIfDisposed();

            var options = new RemoteDataTrackPipelineOptions();
            // The limit is left unset when no value is given, so the native side picks the
            // default.
            if (maxPartialFrames.HasValue)
            {
                options.MaxPartialFrames = maxPartialFrames.Value;
            }

            FfiClient.Instance.SendRequest(new FfiRequest
            {
                RemoteDataTrackSetPipelineOptions = new RemoteDataTrackSetPipelineOptionsRequest
                {
                    TrackHandle = _handle.HandleId,
                    Options = options
                }
            });
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(RemoteDataTrack));
        }

        /// <inheritdoc />
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _handle.Dispose();
        }
    }

    /// <summary>
    /// Asynchronous stream of frames received over a subscribed remote data track.
    /// </summary>
    /// <remarks>
    /// The stream is consumed using C# (8) or above <see langword="foreach"/> and completes
    /// once the track is unpublished or the subscription is dropped. After completion,
    /// <see cref="IsEnded"/> is <see langword="true"/> and any pending error is raised.
    /// </remarks>
    public class DataTrackStream : IAsyncEnumerable<DataTrackFrame>, IAsyncDisposable, IDisposable
    {
        private readonly FfiHandle _handle;
        private readonly ulong _handleId;
        private readonly Channel<Proto.DataTrackStreamEvent> _events;
        private readonly SemaphoreSlim _readLock = new SemaphoreSlim(1, 1);
        private SubscribeDataTrackException _pendingError;
        private bool _ended;
        private bool _disposed;

        /// <summary>
        /// Owns the native stream handle and subscribes to the shared client event feed in the
        /// constructor. The subscription is removed by End or Dispose, whichever runs first, so an
        /// undisposed stream that never sees an end-of-stream event stays attached to the client.
        /// </summary>
        internal DataTrackStream(Proto.OwnedDataTrackStream owned)
        {
            _handleId = owned.Handle.Id;
            _handle = FfiHandle.FromId(_handleId);

            var channelOptions = new UnboundedChannelOptions
            {
                SingleReader = true,
                SingleWriter = true
            };
            // The channel is unbounded, so events received faster than they are read pile up in
            // memory. SingleWriter holds only while the client raises events from one thread at a
            // time. SingleReader is kept by _readLock in ReadAsync.
            _events = Channel.CreateUnbounded<Proto.DataTrackStreamEvent>(channelOptions);
            FfiClient.Instance.EventReceived += OnFfiEvent;
        }

        /// <summary>
        /// Whether the stream has ended. Once ended, any pending error will be
        /// raised by <see cref="ReadAsync"/>.
        /// </summary>
        public bool IsEnded => _ended || _disposed;

        /// <summary>
        /// Runs for every client event, not just this stream's events. It filters on event type and
        /// on the stream handle id, so several streams can share one client without seeing each
        /// other's frames.
        /// </summary>
        private void OnFfiEvent(object sender, Proto.FfiEvent e)
        {
            if (e.MessageCase != Proto.FfiEvent.MessageOneofCase.DataTrackStreamEvent)
            {
                return;
            }

            Proto.DataTrackStreamEvent payload = e.DataTrackStreamEvent;
            if (payload == null || payload.StreamHandle != _handleId)
            {
                return;
            }

            // TryWrite returns false once the writer is completed by End or Dispose. Events that
            // arrive after that are dropped without notice.
            _events.Writer.TryWrite(payload);
        }

        /// <summary>
        /// Reads the next frame from the stream, waiting until one is received.
        /// Returns <see langword="null"/> once the stream has ended.
        /// </summary>
        /// <exception cref="ObjectDisposedException"></exception>
        /// <exception cref="OperationCanceledException"></exception>
        /// <exception cref="SubscribeDataTrackException"></exception>
        public async Task<DataTrackFrame> ReadAsync(CancellationToken cancellationToken = default)
        {
            // Disposal is checked before taking the lock, so a call that is already waiting on the
            // lock when Dispose runs will still go on to read from a completed channel.
            if (_disposed) throw new ObjectDisposedException(nameof(DataTrackStream));

            // Only one read runs at a time. A second caller waits here, and cancelling its token
            // while it waits throws OperationCanceledException without touching the stream.
            await _readLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Once the stream has ended, every later call returns null. A stored error is
                // thrown only by the first of those calls, because ThrowPendingError clears it.
                if (_ended)
                {
                    ThrowPendingError();
                    return null;
                }

                // The read request is sent before waiting on the channel. The reply may already
                // report end-of-stream, in which case the stream ends without any event being
                // queued.
                var resp = FfiClient.Instance.SendRequest(new FfiRequest
                {
                    DataTrackStreamRead = new DataTrackStreamReadRequest
                    {
                        StreamHandle = _handleId
                    }
                });

                Proto.DataTrackStreamEOS immediateEos = resp.DataTrackStreamRead?.EosEvent;
                if (immediateEos != null)
                {
                    End(immediateEos);
                    ThrowPendingError();
                    return null;
                }

                while (true)
                {
                    Proto.DataTrackStreamEvent evt;
                    try
                    {
                        // Cancellation here leaves the stream usable. The lock is released in the
                        // finally block, and a queued event stays in the channel for the next
                        // read.
                        evt = await _events.Reader.ReadAsync(cancellationToken).ConfigureAwait(false);
                    }
                    catch (ChannelClosedException)
                    {
                        // The channel is completed only by End or Dispose. End has already set
                        // _ended, so this branch matters mostly after Dispose, and it returns null
                        // rather than throwing ObjectDisposedException.
                        _ended = true;
                        return null;
                    }

                    // Any event detail other than a frame or an end-of-stream is skipped, and the
                    // loop waits for the next event.
                    switch (evt.DetailCase)
                    {
                        case Proto.DataTrackStreamEvent.DetailOneofCase.FrameReceived:
                            return DataTrackFrame.FromProto(evt.FrameReceived.Frame);
                        case Proto.DataTrackStreamEvent.DetailOneofCase.Eos:
                            End(evt.Eos);
                            ThrowPendingError();
                            return null;
                    }
                }
            }
            finally
            {
                _readLock.Release();
            }
        }

        /// <inheritdoc />
        /// <exception cref="OperationCanceledException"/>
        /// <exception cref="ObjectDisposedException"></exception>
        /// <exception cref="SubscribeDataTrackException"></exception>
        public async IAsyncEnumerator<DataTrackFrame> GetAsyncEnumerator(CancellationToken cancellationToken = default)
        {
            // Each step calls ReadAsync, so enumeration stops at the first null. It also surfaces
            // the same exceptions as ReadAsync, including a pending subscribe error at the end.
            while (true)
            {
                DataTrackFrame frame = await ReadAsync(cancellationToken).ConfigureAwait(false);
                if (frame == null) yield break;
                yield return frame;
            }
        }

        /// <summary>
        /// Unblocks a pending <see cref="ReadAsync"/> and ends enumeration, typically after unsubscribing.
        /// </summary>
        private void End(Proto.DataTrackStreamEOS eos)
        {
            // _ended is set before the error is stored and the writer is completed. A read that
            // later sees the channel closed therefore returns null instead of reading again.
            _ended = true;
            // The error is kept rather than thrown here, so the caller that observes the end
            // raises it through ThrowPendingError.
            if (eos.Error != null)
            {
                _pendingError = new SubscribeDataTrackException(
                    eos.Error.Code,
                    eos.Error.Message);
            }

            // End can run on both paths, the immediate end-of-stream in the read reply and the
            // end-of-stream event. Removing an unattached handler and calling TryComplete a second
            // time both have no effect, so running End twice is harmless.
            FfiClient.Instance.EventReceived -= OnFfiEvent;
            _events.Writer.TryComplete();
        }

        private void ThrowPendingError()
        {
            // The error is cleared before it is thrown, so it reaches exactly one caller.
            SubscribeDataTrackException error = _pendingError;
            if (error != null)
            {
                _pendingError = null;
                throw error;
            }
        }

        /// <inheritdoc />
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // The event handler is removed before the native handle is released, so no further
            // events are queued for a handle that no longer exists.
            FfiClient.Instance.EventReceived -= OnFfiEvent;
            _events.Writer.TryComplete();
            _handle.Dispose();
        }

        /// <inheritdoc />
        public ValueTask DisposeAsync()
        {
            // Disposal is synchronous, so the completed default ValueTask is returned.
            Dispose();
            return default;
        }
    }
}
