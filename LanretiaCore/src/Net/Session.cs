/*
 * Runs one multiplayer room on the server: it tracks clients by transport peer and by reconnect
 * token, keeps an ordered list of human and bot seats for the lobby, and drives a MatchHost once
 * the host starts a game. Messages enter through OnMessage, which handles hello, ping, leave,
 * rename and chat in any phase and then routes the rest to the lobby or in-game handler. Update
 * takes the current time in milliseconds; it expires clients who stayed disconnected past the
 * grace period and ticks the match at Mechanics.FrameMs intervals, broadcasting each frame record.
 * Most changes end with a full room view broadcast to every connected seat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Lanretia.Core.Ai;
using Lanretia.Core.Sim;

namespace Lanretia.Core.Net;

public sealed class Session
{
    /// <summary>
    /// Peer is null while disconnected, and GoneAt holds the _now value from the moment it dropped,
    /// which Update compares against the grace period.
    /// </summary>
    private sealed class Client { public int? Peer; public string Id = "", Token = ""; public string Name = "Pilot"; public double GoneAt; }

    /// <summary>
    /// A seat in the room; a slot's position in _slots is what SlotAt indexes and what Start copies
    /// into Idx. Human seats carry a Client, bot seats use Name and Level instead.
    /// </summary>
    private sealed class Slot
    {
        public string Kind = "human";
        public Client? Client;
        public string Name = "";
        public int Team;
        public bool Ready;
        public string[] Fleet = [];
        public string? Level;
        public int Idx; // roster seat during a match
    }

    private sealed class Match
    {
        public required MatchHost Host;
        public required RosterEntry[] Roster;
        public int Seed;
        /// <summary>
        /// Per roster seat, the smallest input margin SubmitInput returned since the last sync;
        /// null means no input arrived, and Tick resets it after sending.
        /// </summary>
        public required int?[] Margins;
    }

    /// <summary>
    /// A sync goes out on frames whose number is divisible by 12, e.g. frames 12, 24 and 36.
    /// </summary>
    private const int SyncEvery = 12;
    private const double ReconnectGraceMs = 30000;

    /// <summary>
    /// Holds only live peers; _byToken and _clients keep a client while it is disconnected so a
    /// hello carrying its token can rejoin.
    /// </summary>
    private readonly Dictionary<int, Client> _byPeer = [];
    private readonly Dictionary<string, Client> _byToken = [];
    private readonly List<Client> _clients = [];
    private readonly List<Slot> _slots = [];
    private readonly Action<int, byte[]> _send;
    /// <summary>
    /// When true, the host leaving closes the room and Update never expires a disconnected host;
    /// when false, hosting passes to another seated client.
    /// </summary>
    private readonly bool _hostOwnsRoom;
    /// <summary>
    /// Set by the first new client through ??= in Hello.
    /// </summary>
    private string _hostId = null!;
    private static readonly string[] BotNames = ["Vex", "Orla", "Kaz", "Mirren", "Tobb", "Quill", "Juno", "Sable"];
    private Match? _match;
    /// <summary>
    /// Clock time of the next tick, advanced by Mechanics.FrameMs per tick.
    /// </summary>
    private double _nextFrameAt;
    /// <summary>
    /// Last time passed to Update; used to stamp GoneAt and to schedule the first frame in Start.
    /// </summary>
    private double _now;
    private MatchResults? _lastResults;

    public MatchSettings Settings { get; private set; } = new MatchSettings();
    public string Code { get; init; } = "";
    public string Name { get; set; }
    public int MaxPlayers { get; }
    public bool InGame => _match != null;
    public bool Closed { get; private set; }
    public bool IsPublic { get; set; }
    public string? Password { get; init; }

    public Session(string name, int maxPlayers, Action<int, byte[]> send, bool hostOwnsRoom = true)
    {
        Name = name;
        // A request of 0 becomes 1, and anything above Rules.MaxPlayers is capped to it.
        MaxPlayers = Math.Clamp(maxPlayers, 1, Rules.MaxPlayers);
        _send = send;
        _hostOwnsRoom = hostOwnsRoom;
    }

    // --- hooks for a registry (room browsing, reconnect) ---
    public int HumanCount => _slots.Count(s => s.Kind == "human");
    public int SlotCount => _slots.Count;
    public bool HasToken(string token) => _byToken.ContainsKey(token);
    public string HostName => _clients.Find(c => c.Id == _hostId)?.Name ?? "";
    /// <summary>
    /// Counts bot seats as well as humans.
    /// </summary>
    public bool IsFull => _slots.Count >= MaxPlayers;

    /// <summary>
    /// The client and its token are kept so it can rejoin; during a match its seat is handed to a
    /// normal-level autopilot until a hello with the same token restores it. Unknown peers are
    /// ignored.
    /// </summary>
    public void OnDisconnect(int peer)
    {
        if (!_byPeer.Remove(peer, out var c)) return;
        c.Peer = null;
        c.GoneAt = _now;
        var slot = SlotOf(c);
        if (slot == null) return;
        if (_match != null) { _match.Host.SetBot(slot.Idx, "normal"); Announce(c.Name + " lost connection — autopilot engaged."); }
        BroadcastRoom();
    }

    // Wrapper for transports that deliver bytes.
    public void OnMessage(int peer, byte[] data)
    {
        // Bytes that do not decode are dropped silently.
        var m = Msg.Decode(data);
        if (m != null) OnMessage(peer, m);
    }

    public void OnMessage(int peer, Msg m)
    {
        if (Closed) return;
        // Hello and ping are handled before the peer lookup because they are the only messages
        // accepted from a peer that is not yet registered.
        if (m.T == "hello") { Hello(peer, m); return; }
        if (m.T == "ping") { Send(peer, new Msg("pong") { Ts = m.Ts }); return; }
        if (!_byPeer.TryGetValue(peer, out var c)) return;
        var slot = SlotOf(c);
        if (slot == null) return;

        switch (m.T)
        {
            case "leave":
                Remove(c);
                return;
            case "name":
                c.Name = Rules.CleanName(m.Name, c.Name);
                BroadcastRoom();
                return;
            case "chat":
            {
                var text = (m.Text ?? "").Trim();
                // Trimmed chat is cut to 200 characters, and blank text is not sent.
                if (text.Length > 200) text = text[..200];
                if (text.Length > 0) Broadcast(new Msg("chat") { From = c.Name, Text = text });
                return;
            }
        }

        if (_match != null) HandleGame(c, slot, m);
        else HandleLobby(c, slot, m);
    }

    /// <summary>
    /// A known token rejoins: the client is rebound to the new peer, the old peer mapping is
    /// dropped so that transport no longer reaches it, and during a match the seat returns to human
    /// control and the client gets a start message plus a state snapshot.
    /// </summary>
    private void Hello(int peer, Msg m)
    {
        if (m.Token != null && _byToken.TryGetValue(m.Token, out var rejoin))
        {
            if (rejoin.Peer is { } old) _byPeer.Remove(old);
            rejoin.Peer = peer;
            _byPeer[peer] = rejoin;
            if (m.Name != null) rejoin.Name = Rules.CleanName(m.Name, rejoin.Name);
            Send(peer, new Msg("welcome") { Id = rejoin.Id, Token = rejoin.Token, Name = rejoin.Name });
            var slot = SlotOf(rejoin);
            BroadcastRoom();
            if (slot != null && _match != null)
            {
                _match.Host.SetBot(slot.Idx, null);
                SendStart(rejoin, slot.Idx);
                SendSnapshot(rejoin);
                Announce(rejoin.Name + " reconnected.");
            }
            return;
        }
        // A registered peer sending another hello without a known token is ignored.
        if (_byPeer.ContainsKey(peer)) return;
        if (_match != null) { Send(peer, new Msg("error") { Error = "That match is already in progress." }); return; }
        if (_slots.Count >= MaxPlayers) { Send(peer, new Msg("error") { Error = "Room is full." }); return; }

        // The client keeps the token its hello carries (the server's own), so the registry finds
        // it seated; only a hello without one (the practice host) gets 16 random bytes as a
        // 32-character lowercase hex token. The 6-byte id gives 12 characters.
        string token = m.Token ?? RandomHex(16);
        var fresh = new Client { Id = RandomHex(6), Token = token, Name = Rules.CleanName(m.Name, "Pilot"), Peer = peer };
        _clients.Add(fresh);
        _byPeer[peer] = fresh;
        _byToken[fresh.Token] = fresh;
        Send(peer, new Msg("welcome") { Id = fresh.Id, Token = fresh.Token, Name = fresh.Name });
        // The new seat gets the less crowded team and a random fleet.
        _slots.Add(new Slot { Client = fresh, Team = PickTeam(), Fleet = Rules.RandomFleet(Settings) });
        _hostId ??= fresh.Id;
        BroadcastRoom();
        Announce(fresh.Name + " joined.");
    }

    private static string RandomHex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    private Slot? SlotOf(Client c) => _slots.Find(s => ReferenceEquals(s.Client, c));

    private int PickTeam()
    {
        // Counts bots too; ties go to team 0, so counts of 2 and 1 give team 1, and 1 and 1 give
        // team 0.
        int a = _slots.Count(s => s.Team == 0), b = _slots.Count(s => s.Team == 1);
        return a <= b ? 0 : 1;
    }

    /// <summary>
    /// Drops the client from all three lookups. In the lobby its seat is deleted, shifting later
    /// seat indices; mid-match the seat becomes a bot named with a "(bot)" suffix, which Finish
    /// uses to delete it afterwards.
    /// </summary>
    private void Remove(Client c)
    {
        var slot = SlotOf(c);
        _clients.Remove(c);
        _byToken.Remove(c.Token);
        if (c.Peer is { } peer) _byPeer.Remove(peer);

        if (slot == null) return;
        if (_match != null)
        {
            // Mid-match departure: keep the seat, autopilot it.
            slot.Kind = "bot";
            slot.Level = "normal";
            slot.Client = null;
            slot.Name = c.Name + " (bot)";
            _match.Host.SetBot(slot.Idx, "normal");
        }
        else _slots.Remove(slot);

        if (c.Id == _hostId && _hostOwnsRoom)
        {
            Broadcast(new Msg("closed") { Text = "The host closed the room." });
            Closed = true;
            return;
        }
        // Bots alone do not keep the room open; it closes once no human seat has a client.
        if (!_slots.Any(s => s.Kind == "human" && s.Client != null)) { Closed = true; return; }
        if (c.Id == _hostId)
        {
            // Prefers a connected client; the fallback cannot fail because the previous check
            // guarantees a seated human client.
            var next = _slots.FirstOrDefault(s => s.Client is { Peer: not null }) ?? _slots.First(s => s.Client != null);
            _hostId = next.Client!.Id;
            Announce(c.Name + " left. " + next.Client.Name + " is now the host.");
        }
        else Announce(c.Name + " left.");
        BroadcastRoom();
    }

    /// <summary>
    /// Bots always show as ready and connected, and human names come from the client so renames
    /// appear at once.
    /// </summary>
    private RoomView View() => new()
    {
        Name = Name,
        Code = Code,
        IsPublic = IsPublic,
        HasPassword = !string.IsNullOrEmpty(Password),
        MaxPlayers = MaxPlayers,
        HostId = _hostId,
        Phase = _match != null ? "game" : "lobby",
        Settings = Settings,
        LastResults = _lastResults,
        Slots = _slots.Select(s => new SlotView
        {
            Kind = s.Kind,
            Id = s.Client?.Id,
            Name = s.Kind == "human" && s.Client != null ? s.Client.Name : s.Name,
            Team = s.Team,
            Ready = s.Kind == "bot" || s.Ready,
            Fleet = s.Fleet,
            Level = s.Level,
            Connected = s.Kind == "bot" || s.Client?.Peer != null
        }).ToArray()
    };

    private void Send(int peer, Msg m) => _send(peer, m.Encode());

    private void Send(Client c, Msg m)
    {
        if (c.Peer is { } peer) Send(peer, m);
    }

    private void Broadcast(Msg m)
    {
        // Encoded once and sent only to seats with a connected client.
        var bytes = m.Encode();
        foreach (var s in _slots)
            if (s.Client?.Peer is { } peer) _send(peer, bytes);
    }

    private void BroadcastRoom() => Broadcast(new Msg("room") { Room = View() });
    private void Announce(string text) => Broadcast(new Msg("chat") { Text = text });

    private bool IsHost(Client c) => c.Id == _hostId;

    /// <summary>
    /// Ready, team and fleet changes are open to any seated player; host-only actions check IsHost
    /// and return without a room broadcast when refused.
    /// </summary>
    private void HandleLobby(Client c, Slot slot, Msg m)
    {
        switch (m.T)
        {
            case "ready": slot.Ready = m.V == 1; break;
            case "team":
                // Team values other than 0 or 1 are ignored.
                if (m.V is 0 or 1) slot.Team = m.V.Value;
                break;
            case "fleet":
                slot.Fleet = Rules.SanitizeFleet(m.Ships, Settings);
                // Changing the fleet clears readiness, so the player must confirm again.
                slot.Ready = false;
                break;
            case "settings":
                if (!IsHost(c)) return;
                // The public flag applies even when the message has no settings.
                if (m.Public is bool pub) IsPublic = pub;
                if (m.Settings == null) break;
                Settings = Rules.Sanitize(m.Settings);
                // Each fleet is re-sanitized against the new settings; a human whose fleet shrank
                // is unreadied, and a bot left with no ships gets a random fleet.
                foreach (var s in _slots)
                {
                    var fleet = Rules.SanitizeFleet(s.Fleet, Settings);
                    if (fleet.Length != s.Fleet.Length)
                    {
                        s.Fleet = fleet;
                        if (s.Kind == "human") s.Ready = false;
                    }
                    if (s.Kind == "bot" && s.Fleet.Length == 0) s.Fleet = Rules.RandomFleet(Settings);
                }
                break;
            case "addBot":
                if (!IsHost(c) || _slots.Count >= MaxPlayers) return;
                // An unknown level falls back to normal.
                var level = Bot.Levels.Contains(m.Level) ? m.Level! : "normal";
                var used = _slots.Select(s => s.Name).ToHashSet();
                // Takes the first name not already used by a seat's Name (human seats keep this
                // empty); after all eight are taken, every new bot is called "Bot".
                string nm = BotNames.FirstOrDefault(n => !used.Contains(n)) ?? "Bot";
                _slots.Add(new Slot { Kind = "bot", Name = nm, Level = level, Team = PickTeam(), Ready = true, Fleet = Rules.RandomFleet(Settings) });
                break;
            case "botLevel":
                var b = SlotAt(m.I);
                if (!IsHost(c) || b is not { Kind: "bot" } || !Bot.Levels.Contains(m.Level)) return;
                b.Level = m.Level;
                break;
            case "botTeam":
                var bt = SlotAt(m.I);
                if (!IsHost(c) || bt is not { Kind: "bot" } || m.V is not (0 or 1)) return;
                bt.Team = m.V.Value;
                break;
            case "kick":
                var target = SlotAt(m.I);
                // The host cannot kick their own seat.
                if (!IsHost(c) || target == null || ReferenceEquals(target.Client, c)) return;
                if (target.Kind == "bot") _slots.Remove(target);
                else { var victim = target.Client!; Send(victim, new Msg("kicked")); Remove(victim); return; }
                break;
            case "start":
                Start(c);
                return;
            default:
                return;
        }
        BroadcastRoom();
    }

    /// <summary>
    /// Returns null for a missing or out-of-range index.
    /// </summary>
    private Slot? SlotAt(int? i) => i is { } n && n >= 0 && n < _slots.Count ? _slots[n] : null;

    private void Start(Client c)
    {
        if (!IsHost(c)) return;
        // The host is excused from readying up.
        var notReady = _slots.Where(s => s.Kind == "human" && !ReferenceEquals(s.Client, c) && !s.Ready).ToList();
        if (notReady.Count > 0)
        {
            Send(c, new Msg("error") { Error = "Waiting for " + string.Join(", ", notReady.Select(s => s.Client?.Name)) + " to ready up." });
            return;
        }
        foreach (var s in _slots)
        {
            s.Fleet = Rules.SanitizeFleet(s.Fleet, Settings);
            if (s.Fleet.Length == 0) s.Fleet = Rules.RandomFleet(Settings);
        }
        // With more than one seat, teams mode needs seats on at least two teams; fleets have
        // already been re-sanitized when this refuses.
        if (Settings.Mode == "teams" && _slots.Count > 1 && _slots.Select(s => s.Team).Distinct().Count() < 2)
        {
            Send(c, new Msg("error") { Error = "Team mode needs players on both teams." });
            return;
        }

        var roster = _slots.Select((s, i) =>
        {
            // Roster order equals slot order, so Idx is both the seat's roster index and its
            // Margins index.
            s.Idx = i;
            return new RosterEntry
            {
                Name = s.Kind == "human" ? s.Client!.Name : s.Name,
                Team = s.Team,
                Fleet = s.Fleet,
                Bot = s.Kind == "bot" ? s.Level : (s.Client?.Peer != null ? null : "normal")
            };
        }).ToArray();
        // The seed falls in 1 to int.MaxValue - 1.
        int seed = Random.Shared.Next(1, int.MaxValue);
        _match = new Match { Host = new MatchHost(Settings, roster, seed), Roster = roster, Seed = seed, Margins = new int?[roster.Length] };
        _lastResults = null;
        // The first frame runs 1200 ms after the start.
        _nextFrameAt = _now + 1200;
        BroadcastRoom();
        foreach (var s in _slots)
            if (s.Client != null) SendStart(s.Client, s.Idx);
    }

    /// <summary>
    /// The roster copy omits the Bot field. Frame tells a rejoining client where the match
    /// currently is.
    /// </summary>
    private void SendStart(Client c, int idx)
    {
        var mt = _match!;
        Send(c, new Msg("start")
        {
            Seed = mt.Seed,
            Settings = Settings,
            Roster = mt.Roster.Select(r => new RosterEntry { Name = r.Name, Team = r.Team, Fleet = r.Fleet }).ToArray(),
            You = idx,
            Frame = mt.Host.Frame
        });
    }

    private void SendSnapshot(Client c) => Send(c, new Msg("snap") { State = _match!.Host.State });

    private void HandleGame(Client c, Slot slot, Msg m)
    {
        switch (m.T)
        {
            case "in":
            {
                // Inputs missing F or B are ignored.
                if (m.F is not { } f || m.B is not { } b) return;
                int margin = _match!.Host.SubmitInput(slot.Idx, f, b);
                // Keeps the minimum since the last sync, e.g. margins 3 then 1 leave 1.
                _match.Margins[slot.Idx] = _match.Margins[slot.Idx] is { } prev ? Math.Min(prev, margin) : margin;
                return;
            }
            case "sel":
                if (m.Sel is { } s) _match!.Host.SubmitSelect(slot.Idx, s);
                return;
            case "resync":
                SendSnapshot(c);
                return;
            case "end":
                // Only the host can abort a running match.
                if (IsHost(c)) Finish(aborted: true);
                return;
        }
    }

    public void Update(double nowMs)
    {
        _now = nowMs;
        // Expiry runs before ticking; a copy of the list is iterated because Remove edits
        // _clients.
        foreach (var c in _clients.ToList())
            if (c.Peer == null && nowMs - c.GoneAt > ReconnectGraceMs && (!_hostOwnsRoom || c.Id != _hostId)) Remove(c);
        if (Closed) return;
        if (_match == null) return;
        int steps = 0;
        // At most 8 ticks run per call to catch up after a late call.
        while (nowMs >= _nextFrameAt && steps < 8)
        {
            Tick();
            _nextFrameAt += Mechanics.FrameMs;
            steps++;
            if (_match == null) return; // the match just ended
        }
        // If still more than a second behind after catching up, the schedule jumps to now instead
        // of bursting frames on later calls.
        if (nowMs - _nextFrameAt > 1000) _nextFrameAt = nowMs;
    }

    private void Tick()
    {
        var mt = _match!;
        var record = mt.Host.Tick();
        // Every frame record goes to all connected seats.
        Broadcast(new Msg("fr") { Fr = record });
        if (record.F % SyncEvery == 0)
            foreach (var s in _slots)
            {
                if (s.Client == null) continue;
                Send(s.Client, new Msg("sync") { F = record.F, M = mt.Margins[s.Idx] });
                // Resetting lets the next sync report only margins seen since this one.
                mt.Margins[s.Idx] = null;
            }
        if (mt.Host.State.Over) Finish(aborted: false);
    }

    /// <summary>
    /// The match is cleared before broadcasting so the room view shows the lobby phase; humans are
    /// unreadied and the seats of players who left are deleted.
    /// </summary>
    private void Finish(bool aborted)
    {
        var st = _match!.Host.State;
        var results = new MatchResults
        {
            Aborted = aborted,
            Winner = st.Winner,
            Mode = Settings.Mode,
            Frames = st.Frame,
            Players = st.Players.Select(p => new ResultPlayer
            {
                Name = p.Name,
                Team = p.Team,
                Kills = p.Kills,
                Dmg = p.Dmg,
                Alive = p.Status != PlayerStatus.Out
            }).ToArray()
        };
        _lastResults = results;
        _match = null;
        foreach (var s in _slots) if (s.Kind == "human") s.Ready = false;
        _slots.RemoveAll(s => s.Kind == "bot" && s.Name.EndsWith("(bot)")); // autopiloted ghosts don't stay
        Broadcast(new Msg("over") { Results = results });
        BroadcastRoom();
        if (!aborted)
        {
            int w = results.Winner;
            // A negative winner is a draw; in teams mode the winner indexes Rules.TeamNames,
            // otherwise the results player list.
            Announce(w < 0 ? "The match ended in a draw." : (Settings.Mode == "teams" ? "Team " + Rules.TeamNames[w] + " wins!" : results.Players[w].Name + " wins!"));
        }
    }
}
