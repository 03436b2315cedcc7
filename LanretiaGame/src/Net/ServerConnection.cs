using System.Collections.Generic;
using Godot;
using Lanretia.Core.Net;

namespace Lanretia.Game.Net;

/// <summary>
/// A WebSocket connection to the native authoritative server, with a transparent reconnect.
/// Incoming packets are drained into an inbox on <see cref="Poll"/>; timers run on the caller's clock.
/// </summary>
public sealed class ServerConnection : Connection
{
    readonly string _url;
    WebSocketPeer? _ws;
    bool _closed;
    int _retries;
    double _retryAt;
    double _pingAt;
    double _now;
    double _lastIncomingAt;
    WebSocketPeer.State _lastState = WebSocketPeer.State.Closed;
    readonly Queue<(double At, byte[] Data)> _outgoing = new(), _incoming = new();

    /// <summary>Artificial delay, in ms, applied to incoming and outgoing messages (0 = off).</summary>
    public double LagMs { get; set; }

    public ServerConnection(string url)
    {
        _url = url;
        Open();
    }

    public string Url => _url;

    void Open()
    {
        _ws?.Close();
        _ws = new WebSocketPeer
        {
            InboundBufferSize = 4 << 20,
            OutboundBufferSize = 1 << 20,
            MaxQueuedPackets = 4096,
        };
        var err = _ws.ConnectToUrl(_url);
        Status = err == Error.Ok ? "Connecting to server…" : $"Bad server address ({err}).";
        _lastState = WebSocketPeer.State.Connecting;
    }

    public override void Send(Msg m)
    {
        // Stamped with the time of the last Poll; queued messages leave only from a later Poll
        // while the socket is open.
        if (LagMs > 0) { _outgoing.Enqueue((_now + LagMs, m.Encode())); return; }
        Put(m.Encode());
    }

    void Put(byte[] data)
    {
        // Data put while the socket isn't open is discarded, not queued.
        if (_ws != null && _ws.GetReadyState() == WebSocketPeer.State.Open)
            _ws.Send(data, WebSocketPeer.WriteMode.Binary);
    }

    void Deliver(byte[] data, double nowMs)
    {
        var m = Msg.Decode(data);
        if (m == null) return;
        if (m.T == "pong" && m.Ts.HasValue)
            RttMs = RttMs * 0.7 + (nowMs - m.Ts.Value) * 0.3;     // smoothed
        Inbox.Enqueue(m);
    }

    public override void Poll(double nowMs)
    {
        _now = nowMs;
        if (_closed || _ws == null) return;
        _ws.Poll();
        var state = _ws.GetReadyState();

        if (state == WebSocketPeer.State.Open)
        {
            // Runs once per transition into Open, so each reconnect resets the backoff and greets
            // the server again.
            if (_lastState != WebSocketPeer.State.Open)
            {
                _retries = 0;
                Connected = true;
                Status = "Connected to server.";
                // Lagged sends left over from the old socket are dropped, as Put drops them unlagged.
                _outgoing.Clear();
                Send(Hello());
            }
            while (_ws.GetAvailablePacketCount() > 0)
            {
                var data = _ws.GetPacket();
                if (LagMs <= 0)
                {
                    Deliver(data, nowMs);
                    continue;
                }
                // Jitter the delay a little, and never reorder — packets arrive in sequence.
                double at = System.Math.Max(nowMs + LagMs * (0.85 + System.Random.Shared.NextDouble() * 0.3), _lastIncomingAt);
                _lastIncomingAt = at;
                _incoming.Enqueue((at, data));
            }
            while (_incoming.Count > 0 && _incoming.Peek().At <= nowMs) Deliver(_incoming.Dequeue().Data, nowMs);
            while (_outgoing.Count > 0 && _outgoing.Peek().At <= nowMs) Put(_outgoing.Dequeue().Data);
            if (nowMs >= _pingAt) { _pingAt = nowMs + 2000; Send(new Msg("ping") { Ts = nowMs }); }
        }
        else if (state == WebSocketPeer.State.Closed)
        {
            if (_lastState == WebSocketPeer.State.Open)
                Inbox.Enqueue(new Msg("_dropped"));               // surfaced as a soft message
            Connected = false;
            // Zero means no retry is scheduled. Delays run 300, 600, 1200, 2400, 4800, then 5000
            // ms.
            if (_retryAt == 0)                                    // backoff, capped
                _retryAt = nowMs + System.Math.Min(5000, 300 * System.Math.Pow(2, _retries++));
            Status = _lastState == WebSocketPeer.State.Open || _retries > 1
                ? "Can't reach the server — retrying…" : "Connecting to server…";
            // Returning skips the update below, which keeps the Connecting state that Open
            // recorded.
            if (nowMs >= _retryAt) { _retryAt = 0; Open(); return; }
        }
        // A clean close passes through Closing; Open is kept until Closed, so the drop is still
        // reported.
        if (state != WebSocketPeer.State.Closing) _lastState = state;
    }

    public override void Close()
    {
        _closed = true;
        _ws?.Close();
    }
}
