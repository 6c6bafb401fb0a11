using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace Jalderia.Core;

/// <summary>
/// Realtime socket to the chat server. Frames are JSON objects {"type": ..., "data": ...} both
/// ways. While started it keeps reconnecting, with a growing pause, until StopAsync.
/// </summary>
public sealed class WsClient(Func<string?> token, Func<string?> serverUrl, string appVersion, string clientOs)
{
    public static Action<string>? Log;

    public event Action<bool>? ConnectionChanged;
    public event Action<string, JsonElement>? Message;

    public bool IsConnected => _socket?.State == WebSocketState.Open;

    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private ClientWebSocket? _socket;
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public void Start()
    {
        if (_loop is not null) return;
        _cts = new CancellationTokenSource();
        _loop = Task.Run(() => RunAsync(_cts.Token));
    }

    public async Task StopAsync()
    {
        var cts = _cts; var loop = _loop;
        _cts = null; _loop = null;
        if (cts is null || loop is null) return;
        cts.Cancel();
        try { await loop; } catch { }
        cts.Dispose();
    }

    public async Task SendAsync(string type, object payload)
    {
        var socket = _socket;
        if (socket is null || socket.State != WebSocketState.Open) throw new InvalidOperationException("Not connected");
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new { type, data = payload });
        await _sendLock.WaitAsync();
        try { await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { _sendLock.Release(); }
    }

    /// <summary>Queues a frame when connected; false when offline.</summary>
    public bool TrySend(string type, object payload)
    {
        if (!IsConnected) return false;
        _ = SendAsync(type, payload).ContinueWith(t => Log?.Invoke($"ws send {type} failed: {t.Exception?.GetBaseException().Message}"),
            TaskContinuationOptions.OnlyOnFaulted);
        return true;
    }

    private async Task RunAsync(CancellationToken ct)
    {
        var delay = TimeSpan.FromSeconds(1);
        while (!ct.IsCancellationRequested)
        {
            var t = token(); var url = serverUrl();
            if (!string.IsNullOrEmpty(t) && !string.IsNullOrEmpty(url))
            {
                var socket = new ClientWebSocket();
                try
                {
                    await socket.ConnectAsync(SocketUri(url, t), ct);
                    _socket = socket;
                    delay = TimeSpan.FromSeconds(1);
                    Log?.Invoke("ws connected");
                    ConnectionChanged?.Invoke(true);
                    await ReceiveAsync(socket, ct);
                }
                catch (Exception e) when (e is WebSocketException or HttpRequestException or IOException or OperationCanceledException)
                {
                    if (!ct.IsCancellationRequested) Log?.Invoke($"ws: {e.Message}");
                }
                finally
                {
                    var was = _socket == socket;
                    _socket = null;
                    if (socket.State == WebSocketState.Open)
                        try { await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None); } catch { }
                    socket.Dispose();
                    if (was) ConnectionChanged?.Invoke(false);
                }
            }
            try { await Task.Delay(delay, ct); } catch (OperationCanceledException) { break; }
            delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, 15));
        }
    }

    private async Task ReceiveAsync(ClientWebSocket socket, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        using var frame = new MemoryStream();
        while (socket.State == WebSocketState.Open)
        {
            var r = await socket.ReceiveAsync(buffer, ct);
            if (r.MessageType == WebSocketMessageType.Close) return;
            frame.Write(buffer, 0, r.Count);
            if (!r.EndOfMessage) continue;
            Dispatch(frame.ToArray());
            frame.SetLength(0);
        }
    }

    private void Dispatch(byte[] json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("type", out var type) || type.GetString() is not { } name) return;
            var data = root.TryGetProperty("data", out var d) ? d.Clone() : default;
            Message?.Invoke(name, data);
        }
        catch (JsonException e) { Log?.Invoke($"ws: bad frame: {e.Message}"); }
    }

    private Uri SocketUri(string url, string t)
    {
        var b = new UriBuilder(url.TrimEnd('/') + "/api/v1/ws");
        b.Scheme = b.Scheme == "https" ? "wss" : "ws";
        b.Query = $"token={Uri.EscapeDataString(t)}&version={Uri.EscapeDataString(appVersion)}&os={Uri.EscapeDataString(clientOs)}";
        return b.Uri;
    }
}
