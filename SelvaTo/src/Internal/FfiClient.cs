using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Google.Protobuf;
using SelvaTo.Proto;

namespace SelvaTo.Rtc.Internal;

/// <summary>
/// The one connection to the native engine (libselvato_ffi). Requests are protobuf FfiRequest
/// bytes answered at once by FfiResponse bytes; an asynchronous request names a request_async_id
/// and is completed later by an RequestCallback event. Events arrive on the engine's callback, one at
/// a time, and are raised in that order through <see cref="EventReceived"/>.
/// </summary>
public sealed class FfiClient
{
    private const string Lib = "selvato_ffi";

    [DllImport(Lib)] private static extern unsafe void selvato_ffi_initialize(delegate* unmanaged<byte*, nuint, void> callback);
    [DllImport(Lib)] private static extern unsafe ulong selvato_ffi_request(byte* data, nuint len, byte** resPtr, nuint* resLen);
    [DllImport(Lib)] private static extern byte selvato_ffi_drop_handle(ulong handle);

    private static readonly Lazy<FfiClient> _instance = new(() => new FfiClient());
    public static FfiClient Instance => _instance.Value;

    public event EventHandler<FfiEvent>? EventReceived;

    private readonly ConcurrentDictionary<ulong, TaskCompletionSource<RequestCallback>> _pending = new();
    private long _nextAsyncId;

    private unsafe FfiClient() => selvato_ffi_initialize(&OnEvent);

    /// <summary>Sends a request and returns the engine's answer; an answer with an error throws.</summary>
    public unsafe FfiResponse SendRequest(FfiRequest request)
    {
        var bytes = request.ToByteArray();
        byte* res;
        nuint len;
        ulong handle;
        fixed (byte* p = bytes) handle = selvato_ffi_request(p, (nuint)bytes.Length, &res, &len);
        try
        {
            var response = FfiResponse.Parser.ParseFrom(new ReadOnlySpan<byte>(res, checked((int)len)));
            if (response.Error.Length > 0) throw new InvalidOperationException(response.Error);
            return response;
        }
        finally { selvato_ffi_drop_handle(handle); }
    }

    internal ulong NextAsyncId() => (ulong)Interlocked.Increment(ref _nextAsyncId);

    /// <summary>Sends an asynchronous request built with <paramref name="asyncId"/> and waits for its callback.</summary>
    internal async Task<RequestCallback> RequestAsync(FfiRequest request, ulong asyncId)
    {
        var done = new TaskCompletionSource<RequestCallback>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[asyncId] = done;
        try { SendRequest(request); }
        catch { _pending.TryRemove(asyncId, out _); throw; }
        var callback = await done.Task;
        if (callback.Error.Length > 0) throw new InvalidOperationException(callback.Error);
        return callback;
    }

    internal static void DropHandle(ulong handle) => selvato_ffi_drop_handle(handle);

    [UnmanagedCallersOnly]
    private static unsafe void OnEvent(byte* data, nuint len)
    {
        // Nothing may escape back into the engine's thread.
        try
        {
            var ev = FfiEvent.Parser.ParseFrom(new ReadOnlySpan<byte>(data, checked((int)len)));
            var client = Instance;
            client.EventReceived?.Invoke(client, ev);
            if (ev.MessageCase == FfiEvent.MessageOneofCase.Callback && client._pending.TryRemove(ev.Callback.AsyncId, out var done))
                done.SetResult(ev.Callback);
        }
        catch (Exception) { }
    }
}
