using System.Collections.Generic;
using Lanretia.Core;
using Lanretia.Core.Net;

namespace Lanretia.Game.Net;

/// <summary>Channel to the authoritative simulation: the in-process practice host, or a native server.</summary>
public abstract class Connection
{
    public bool Connected { get; protected set; }
    public string Status { get; protected set; } = "";
    public string Name { get; set; } = "Pilot";
    public string? Token { get; set; }

    /// <summary>Average round-trip time (0 when in-process) — drives lag compensation.</summary>
    public double RttMs { get; protected set; } = 60;

    public abstract void Send(Msg m);
    /// <summary>
    /// Inbox is filled by each subclass, and messages come out in arrival order.
    /// </summary>
    public bool TryReceive(out Msg m) => Inbox.TryDequeue(out m!);
    /// <summary>Drive timers and receive incoming messages into <see cref="Inbox"/>.</summary>
    public abstract void Poll(double nowMs);
    protected Msg Hello() => new("hello") { Name = Name, Token = Token };
    public abstract void Close();

    protected readonly Queue<Msg> Inbox = new();
}

/// <summary>The in-process practice host — a plain method call, no sockets or serialisation.</summary>
public sealed class LocalConnection : Connection
{
    /// <summary>A fixed peer id for the practice host's single client.</summary>
    public const int PeerId = 1;

    readonly PracticeHost _host;
    bool _helloSent;

    public LocalConnection(PracticeHost host)
    {
        _host = host;
        // In-process calls have no network delay, so lag compensation gets zero.
        RttMs = 0;
        Connected = true;
    }

    internal void Deliver(byte[] data)
    {
        var m = Msg.Decode(data);
        if (m != null) Inbox.Enqueue(m);
    }

    public override void Send(Msg m) => _host.Session.OnMessage(PeerId, m.Encode());

    public override void Poll(double nowMs)
    {
        // Sent on the first Poll, not in the constructor: PracticeHost assigns Local only after
        // this constructor returns, so a reply routed back at once would find no target.
        if (!_helloSent) { _helloSent = true; Send(Hello()); }
    }

    public override void Close() => Send(new Msg("leave"));
}

/// <summary>The in-process practice host, used when offline or when no server is reachable.</summary>
public sealed class PracticeHost
{
    public Session Session { get; }
    public LocalConnection Local { get; }

    public PracticeHost()
    {
        Session = new("Practice", Rules.MaxPlayers, Send, hostOwnsRoom: true);
        Local = new(this);
    }

    /// <summary>
    /// Only the single local peer exists; data addressed to any other peer is dropped.
    /// </summary>
    void Send(int peer, byte[] data) { if (peer == LocalConnection.PeerId) Local.Deliver(data); }

    public void Update(double nowMs) => Session.Update(nowMs);
}
