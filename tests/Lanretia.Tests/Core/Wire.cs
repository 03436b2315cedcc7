/*
 * Stands in for a room's send callback: it decodes each payload and files it per peer, with
 * lookups by peer, type and chat line.
 */
using Lanretia.Core.Net;

namespace Lanretia.Tests.Core;

/// <summary>The send callback of a Session or RoomServer, keeping what each peer was sent.</summary>
internal sealed class Wire
{
    private readonly Dictionary<int, List<Msg>> _got = [];

    public void Send(int peer, byte[] data)
    {
        // A peer's list is created on its first message.
        if (!_got.TryGetValue(peer, out var list)) _got[peer] = list = [];
        list.Add(Msg.Decode(data)!);
    }

    /// <summary>
    /// An unknown peer gets a new empty list that is not stored.
    /// </summary>
    public List<Msg> Of(int peer) => _got.TryGetValue(peer, out var l) ? l : [];
    public Msg? Last(int peer, string type) => Of(peer).LastOrDefault(m => m.T == type);
    /// <summary>
    /// Throws if the peer has not been sent a room message.
    /// </summary>
    public RoomView Room(int peer) => Last(peer, "room")!.Room!;
    /// <summary>
    /// Player chat reads "From: Text"; room notices without a sender are just the text.
    /// </summary>
    public IEnumerable<string> Chat(int peer) => Of(peer).Where(m => m.T == "chat").Select(m => (m.From != null ? m.From + ": " : "") + m.Text);
    public void Clear() => _got.Clear();
}
