/*
 * Holds the host's authoritative match loop and the JSON message types that peers exchange.
 * Between ticks, SubmitInput and SubmitSelect buffer each human seat's keys and ship selections.
 * Each Tick builds one input per seat, steps the shared SimState once and returns a FrameRecord to
 * broadcast. For a human seat that input is the key buffered for that exact frame, else the latest
 * late key, else the previous key; bot seats decide from the current state. The lobby, room and
 * result classes are plain field bags carried inside Msg, which encodes itself as UTF-8 JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Lanretia.Core.Sim;

namespace Lanretia.Core.Net;

/// <summary>A frame's resolved inputs. <c>sel</c> rides along when any player's
/// command changed that frame.</summary>
public sealed class FrameRecord {
    /// <summary>
    /// Frame number this record's inputs produced, one past the state's frame before the step.
    /// </summary>
    public int F;
    public int[] Bits = [];
    public int[]? Sel;
    /// <summary>
    /// Set by Tick only on frames that are a multiple of HashEvery, and computed after stepping.
    /// </summary>
    public uint? H;

    /// <summary>
    /// Pads short arrays: with n=3, Bits=[5] and Sel null, the result is (5,-1), (0,-1), (0,-1).
    /// </summary>
    public FrameInput[] ToInputs(int n) {
        var ins = new FrameInput[n];
        for (int i = 0; i < n; i++)
            ins[i] = new FrameInput(i < Bits.Length ? Bits[i] : 0, Sel != null && i < Sel.Length ? Sel[i] : -1);
        return ins;
    }
}

/// <summary>Authoritative host-side match. Each tick takes a player's key buffered
/// for that frame, else a late key, else the previous one.</summary>
public sealed class MatchHost {
    /// <summary>
    /// Frames 48, 96 and so on carry a state hash in their FrameRecord.
    /// </summary>
    public const int HashEvery = 48;
    /// <summary>
    /// Per seat, future frame number mapped to key bits.
    /// </summary>
    readonly Dictionary<int, int>[] _buffers;
    /// <summary>
    /// Latest key that arrived for a frame already simulated, used at most once.
    /// </summary>
    readonly int?[] _late;
    /// <summary>
    /// Key applied on the previous tick, repeated when nothing newer is available.
    /// </summary>
    readonly int[] _last;
    /// <summary>
    /// Pending ship selections per seat, capped at four by SubmitSelect and dequeued one per tick.
    /// </summary>
    readonly Queue<int>[] _cmds;
    readonly Ai.Bot?[] _bots;
    public SimState State { get; }
    public int Frame => State.Frame;

    public MatchHost(MatchSettings settings, IReadOnlyList<RosterEntry> roster, int seed) {
        State = Simulation.CreateState(settings, roster, seed);
        int n = roster.Count;
        _buffers = [.. Enumerable.Range(0, n).Select(_ => new Dictionary<int, int>())];
        _late = new int?[n];
        _last = new int[n];
        _cmds = [.. Enumerable.Range(0, n).Select(_ => new Queue<int>())];
        _bots = [.. roster.Select(r => r.Bot != null ? new Ai.Bot(r.Bot) : null)];
    }

    /// <summary>Switches a seat between human control and a bot (null → human,
    /// otherwise a bot level). A human taking over starts from a neutral key
    /// and an empty buffer.</summary>
    public void SetBot(int idx, string? level) {
        _bots[idx] = level is null ? null : new Ai.Bot(level);
        if (level is null) { _last[idx] = 0; _buffers[idx].Clear(); _late[idx] = null; }
    }

    /// <summary>The offset from the next simulation frame: 0 is on time, ahead
    /// of the game means the key is running that many frames early, and
    /// anything behind reports late once and applies until another key
    /// arrives.</summary>
    public int SubmitInput(int idx, int frame, int bits) {
        if (_bots[idx] != null) return 0;
        // Keeps only the low five bits, so 37 becomes 5.
        bits &= 31;
        int next = State.Frame + 1;
        // Keys 240 or more frames ahead are dropped, but the offset is still returned; a second
        // key for the same frame overwrites the first.
        if (frame >= next) { if (frame - next < 240) _buffers[idx][frame] = bits; }
        else _late[idx] = bits;
        // With State.Frame 100, frame 103 returns 2 and frame 99 returns -2.
        return frame - next;
    }

    public void SubmitSelect(int idx, int slot) {
        if (_cmds[idx].Count < 4) _cmds[idx].Enqueue(slot);
    }

    public FrameRecord Tick() {
        int f = State.Frame + 1;
        int n = _bots.Length;
        var ins = new FrameInput[n];
        var bits = new int[n];
        int[]? sels = null;
        for (int i = 0; i < n; i++) {
            FrameInput fi;
            if (_bots[i] is { } bot) {
                fi = bot.Decide(State, i);
            } else {
                var buf = _buffers[i];
                int k;
                // An on-time key also discards any pending late key, so the late key cannot replay
                // on a later tick.
                if (buf.TryGetValue(f, out k)) { bits[i] = k; _late[i] = null; }
                else if (_late[i] is { } late) { bits[i] = late; _late[i] = null; }
                else bits[i] = _last[i];
                // Removes the consumed frame and any older leftovers. ToList snapshots the keys
                // first, because removing entries while enumerating Keys would throw.
                foreach (int old in buf.Keys.Where(k => k <= f).ToList()) buf.Remove(old);
                fi = new FrameInput(bits[i], _cmds[i].Count > 0 ? _cmds[i].Dequeue() : -1);
            }
            // Recorded for bot seats too, so bits and _last always reflect what was actually
            // stepped.
            _last[i] = fi.Bits;
            bits[i] = fi.Bits;
            ins[i] = fi;
            // The selection array is only allocated when some seat selects, so Sel stays null on
            // most frames; seats that did not select hold -1.
            if (fi.Select >= 0) { sels ??= [.. Enumerable.Repeat(-1, n)]; sels[i] = fi.Select; }
        }
        Simulation.Step(State, ins);
        return new FrameRecord { F = f, Bits = bits, Sel = sels, H = f % HashEvery == 0 ? Simulation.Hash(State) : null };
    }
}

public sealed class SlotView {
    public string? Id;
    public string Kind = "human";
    public string Name = "";
    public int Team;
    public string[] Fleet = [];
    public bool Ready;
    public string? Level;
    public bool Connected;
}

public sealed class RoomView {
    public string Name = "";
    public string Code = "";
    public string Phase = "lobby";
    public string? HostId;
    public MatchSettings Settings = new();
    public bool IsPublic;
    public bool HasPassword;
    public int MaxPlayers;
    public SlotView[] Slots = [];
    public MatchResults? LastResults;
}

/// <summary>One public room for the browser list.</summary>
public sealed class RoomInfo {
    public string Code = "";
    public string Name = "";
    public string Host = "";
    public int Players;
    public int MaxPlayers;
    public bool Locked;
    public string Mode = "ffa";
    public string Phase = "lobby";
}

public sealed class ResultPlayer {
    public int Team;
    public string Name = "";
    public int Kills;
    public int Dmg;
    public bool Alive;
}

public sealed class MatchResults {
    public int Winner;
    public int Frames;
    public bool Aborted;
    public string Mode = "ffa";
    public ResultPlayer[] Players = [];
}

public sealed class Msg {
    public string T = "";
    public string? Name, Token, Id, Text, Error, Level, From, Code, Password;
    public bool? Public;
    public RoomInfo[]? Rooms;
    public int? F, B, V, I, Sel, You, Seed, Frame, M;
    public double? Ts;
    public string[]? Ships;
    public MatchSettings? Settings;
    public RoomView? Room;
    public RosterEntry[]? Roster;
    public FrameRecord? Fr;
    public SimState? State;
    public MatchResults? Results;

    public Msg() { }
    public Msg(string t) => T = t;

    /// <summary>
    /// IncludeFields is needed because every message member is a public field; null members are
    /// skipped when writing.
    /// </summary>
    static readonly JsonSerializerOptions Options = new() {
        IncludeFields = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
    public byte[] Encode() => JsonSerializer.SerializeToUtf8Bytes(this, Options);
    public static Msg? Decode(ReadOnlySpan<byte> data) {
        // Malformed JSON yields null instead of throwing; other exception types still propagate.
        try { return JsonSerializer.Deserialize<Msg>(data, Options); }
        catch (JsonException) { return null; }
    }
    public override string ToString() => System.Text.Encoding.UTF8.GetString(Encode());
}
