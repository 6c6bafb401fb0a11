using SelvaTo.Proto;
using SelvaTo.Rtc.Internal;
using System;

namespace SelvaTo.Rtc
{
    /// <summary>
    /// Owns a Rust data-stream reader handle and the dispatcher registration
    /// that receives its events.
    /// </summary>
    internal sealed class NativeStreamReading
    {
        private readonly Action _onEnded;
        private ulong _readerHandle;
        private bool _stopped;
        private readonly object _lock = new object();

        internal NativeStreamReading(Action onEnded)
        {
            _onEnded = onEnded;
        }

        /// <summary>
        /// Registers native stream reading and sends the request that activates
        /// it. Do the registration before sending so streams opened immediately
        /// after the start request cannot miss early native events.
        /// </summary>
        internal void Start(FfiHandle reader, FfiRequest request, Action<FfiEvent> onEvent)
        {
            lock (_lock)
            {
                // Stop already ran, so the reader is disposed without registering a handler.
                if (_stopped)
                {
                    reader.Dispose();
                    return;
                }

                _readerHandle = reader.HandleId;
                FfiClient.Instance.AddStreamHandler(_readerHandle, onEvent);
            }

            try
            {
                FfiClient.Instance.SendRequest(request);
            }
            catch
            {
                // Activation failed, so the handler registered above is removed before rethrowing.
                FfiClient.Instance.RemoveStreamHandler(reader.HandleId);
                reader.Dispose();
                throw;
            }

            // Only reached once the request was sent.
            reader.MarkConsumed();
        }

        /// <summary>
        /// Marks this handler as stopped and removes the event registration.
        /// </summary>
        internal void Stop()
        {
            lock (_lock)
            {
                if (_stopped)
                {
                    return;
                }

                _stopped = true;
                // Zero means Start never registered a handler.
                if (_readerHandle != 0)
                {
                    FfiClient.Instance.RemoveStreamHandler(_readerHandle);
                }
            }

            // Runs outside the lock so the owner's callback cannot re-enter while it is held; the
            // _stopped guard makes it run once.
            _onEnded();
        }
    }
}
