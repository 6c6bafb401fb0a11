// Stand-in for SelvaTo's native engine and the media server behind it (neither can be had): the
// C ABI that SelvaTo's FfiClient loads. Requests and events are the protobuf messages of
// SelvaTo/protos/ffi.proto; the room work is done in process by Engine.
using System.Runtime.InteropServices;
using Google.Protobuf;
using SelvaTo.Proto;

namespace SelvaToFfi;

public static unsafe class Exports
{
    /// <summary>Takes the function the engine calls with each serialized FfiEvent.</summary>
    [UnmanagedCallersOnly(EntryPoint = "selvato_ffi_initialize")]
    public static void Initialize(delegate* unmanaged<byte*, nuint, void> callback) => Events.Start(callback);

    /// <summary>
    /// Runs one serialized FfiRequest. The serialized FfiResponse is left at *resPtr (*resLen
    /// bytes); the returned handle owns it until selvato_ffi_drop_handle.
    /// </summary>
    [UnmanagedCallersOnly(EntryPoint = "selvato_ffi_request")]
    public static ulong Request(byte* data, nuint len, byte** resPtr, nuint* resLen)
    {
        FfiResponse response;
        try { response = Engine.Handle(FfiRequest.Parser.ParseFrom(new ReadOnlySpan<byte>(data, (int)len))); }
        catch (Exception e) { response = new FfiResponse { Error = e.Message }; }
        var bytes = response.ToByteArray();
        var buffer = (byte*)NativeMemory.Alloc((nuint)Math.Max(bytes.Length, 1));
        bytes.CopyTo(new Span<byte>(buffer, bytes.Length));
        *resPtr = buffer;
        *resLen = (nuint)bytes.Length;
        return Engine.Handles.Add(new ResponseBuffer((nint)buffer));
    }

    [UnmanagedCallersOnly(EntryPoint = "selvato_ffi_drop_handle")]
    public static byte DropHandle(ulong handle)
    {
        try { return Engine.Drop(handle) ? (byte)1 : (byte)0; }
        catch (Exception) { return 0; }
    }
}

public sealed record ResponseBuffer(nint Pointer);

/// <summary>Delivers events one at a time, in order, on one thread.</summary>
public static unsafe class Events
{
    private static readonly System.Collections.Concurrent.BlockingCollection<FfiEvent> Queue = new();
    private static delegate* unmanaged<byte*, nuint, void> _callback;

    public static void Start(delegate* unmanaged<byte*, nuint, void> callback)
    {
        var first = _callback == null;
        _callback = callback;
        if (first) new Thread(Run) { IsBackground = true, Name = "selvato-ffi events" }.Start();
    }

    public static void Send(FfiEvent e) => Queue.Add(e);

    private static void Run()
    {
        foreach (var e in Queue.GetConsumingEnumerable())
        {
            var bytes = e.ToByteArray();
            fixed (byte* p = bytes) _callback(p, (nuint)bytes.Length);
        }
    }
}
