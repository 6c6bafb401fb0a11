namespace SelvaTo.Rtc.Internal;

/// <summary>Owns one native handle of the engine; Dispose releases it once.</summary>
public sealed class FfiHandle : IDisposable
{
    private int _disposed;

    private FfiHandle(ulong id) => HandleId = id;

    public ulong HandleId { get; }

    /// <summary>Takes ownership of a handle the engine handed out.</summary>
    public static FfiHandle FromId(ulong id) => new(id);

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0 && HandleId != 0) FfiClient.DropHandle(HandleId);
    }
}
