// Stand-in for the Godot engine's WebSocket client, handing the real I/O on to
// System.Net.WebSockets.ClientWebSocket. As in the engine, Poll brings the socket's state and its
// arrived messages up to date; sends leave in order.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Threading.Channels;

namespace Godot;

public partial class TlsOptions : RefCounted { }

public partial class PacketPeer : RefCounted
{
    internal readonly Queue<byte[]> Packets = new();
    public int GetAvailablePacketCount() => Packets.Count;
    public byte[] GetPacket() => Packets.Count > 0 ? Packets.Dequeue() : [];
}

public partial class WebSocketPeer : PacketPeer
{
    public enum State { Connecting, Open, Closing, Closed }
    public enum WriteMode { Text, Binary }

    private readonly ClientWebSocket _ws = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly ConcurrentQueue<byte[]> _arrived = new();
    private readonly Channel<byte[]> _outgoing = Channel.CreateUnbounded<byte[]>();
    private volatile State _live = State.Closed;
    private State _polled = State.Closed;

    public int InboundBufferSize { get; set; } = 65535;
    public int OutboundBufferSize { get; set; } = 65535;
    public int MaxQueuedPackets { get; set; } = 4096;

    public Error ConnectToUrl(string url, TlsOptions? tlsClientOptions = null)
    {
        // tlsClientOptions is ignored here, while the engine applies it to wss connections.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("ws" or "wss")) return Error.InvalidParameter;
        _live = _polled = State.Connecting;
        _ = Run(uri);
        return Error.Ok;
    }

    private async Task Run(Uri uri)
    {
        try
        {
            await _ws.ConnectAsync(uri, _cts.Token);
            _live = State.Open;
            _ = Pump();
            var buffer = new byte[InboundBufferSize];
            var message = new MemoryStream();
            while (true)
            {
                var r = await _ws.ReceiveAsync(buffer, _cts.Token);
                if (r.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, r.Count);
                if (!r.EndOfMessage) continue;
                if (_arrived.Count < MaxQueuedPackets) _arrived.Enqueue(message.ToArray());
                message.SetLength(0);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or IOException) { }
        finally
        {
            _live = State.Closed;
            _outgoing.Writer.TryComplete();
        }
    }

    private async Task Pump()
    {
        try
        {
            await foreach (var data in _outgoing.Reader.ReadAllAsync(_cts.Token))
                await _ws.SendAsync(data, WebSocketMessageType.Binary, true, _cts.Token);
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or IOException) { }
    }

    public void Poll()
    {
        while (_arrived.TryDequeue(out var p)) Packets.Enqueue(p);
        if (_polled != State.Closing || _live == State.Closed) _polled = _live;
    }

    public State GetReadyState() => _polled;

    /// <summary>
    /// writeMode is ignored and every message leaves as a binary frame, where the engine sends
    /// WriteMode.Text as text frames.
    /// </summary>
    public Error Send(byte[] message, WriteMode writeMode = WriteMode.Binary)
    {
        if (_polled != State.Open) return Error.Unavailable;
        return _outgoing.Writer.TryWrite(message) ? Error.Ok : Error.Unavailable;
    }

    public void Close(int code = 1000, string reason = "")
    {
        if (_live == State.Closed) return;
        _polled = State.Closing;
        _ = Shut(code, reason);
    }

    private async Task Shut(int code, string reason)
    {
        try
        {
            if (_ws.State == WebSocketState.Open)
                await _ws.CloseOutputAsync((WebSocketCloseStatus)code, reason, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(2));
        }
        catch (Exception e) when (e is WebSocketException or TimeoutException or IOException or ObjectDisposedException) { }
        _cts.Cancel();
    }
}
