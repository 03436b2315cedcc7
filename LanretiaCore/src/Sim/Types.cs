/*
 * Holds the mutable data model the simulation steps: elements with physics and ship fields,
 * players, events, match settings, roster entries and per-frame inputs. SimState ties these
 * together, and its Clone gives an independent copy of the element and player lists, the players'
 * arrays and warp info, and the settings. The copy has an empty event list, so stepping it fills
 * only its own events.
 */
namespace Lanretia.Core.Sim;

public sealed class Element {
    // physics
    public int Id;
    public Kind K;
    public int X, Y, Nx, Ny, Vx, Vy;
    public int Ang, R, Mass;
    public bool Fin, Ign, Coll, Defy, Gone;
    public Beh? Beh;
    public int Dmg;
    public Look Look;
    public int Blast, Src, Tgt;
    public int Life0;
    public int Facing;
    public int Owner = -1;
    public int TrackWait;
    public bool App = true;
    public int Team = -1;
    public string Type = "";

    // ship
    public int Hp = 1;
    public int Life = 1;
    public bool Solid = true;
    public int Tw;
    public int Spd0, SpdAcc, SpdMax;
    public int Leech, Arm, Trig, BlastR, BlastDmg;
    public int Fw;
    public int Sx, Sy;
    public bool HasStart;
    public int Rot, Spin, SpinDir, Shape, Hue;
    public int Crew, Energy;
    public int TurnWait, ThrustWait, EnergyCounter, WeaponCounter, SpecialCounter;
    public bool FAtMax, FBeyond, FGrav, FLowEnergy;
    public int Inp, PInp;
    public bool Thrusting;
    public bool Cloaked;
    public int CloakDrain;
    public int Shield;
    public int PFacing = -1;

    public bool Exploding;
    public int LastHitBy = -1;

    /// <summary>
    /// Memberwise copy: value fields are independent, while reference fields such as Beh are shared
    /// with the original.
    /// </summary>
    public Element Clone() => (Element)MemberwiseClone();
}

public sealed class WarpInfo {
    public int X, Y, Facing;
    public string Type = "";
    public WarpInfo Clone() => (WarpInfo)MemberwiseClone();
}

public sealed class Player {
    public int Idx;
    public string Name = "";
    public int Team;
    public string[] Fleet = [];
    public bool[] Used = [];
    public PlayerStatus Status;
    public int Timer;
    public int ShipId;
    public WarpInfo? Warp;
    public int Kills, Dmg, LastInput;

    /// <summary>
    /// Fleet, Used and Warp are copied explicitly so that edits on the clone leave the source
    /// player unchanged.
    /// </summary>
    public Player Clone() {
        Player p = (Player)MemberwiseClone();
        p.Fleet = (string[])Fleet.Clone();
        p.Used = (bool[])Used.Clone();
        p.Warp = Warp?.Clone();
        return p;
    }
}

public sealed class GameEvent {
    public Ev T;
    public int X, Y;
    public int X1, Y1;      // endpoint
    public int Id;          // element id
    public int Size;
    public int Dmg;
    public int R;

    // Players involved (Winner is a team); -1 = none.
    public int P = -1;
    public int Killer = -1;
    public int Victim = -1;
    public int Winner = -1;

    // Payload fields, used per event type.
    public int F;
    public int To;
    public int N;
    public bool On;
    public Look C;
    public string? Name;
}

public sealed class MatchSettings {
    public bool Planet = true;
    public int Asteroids = 5;
    public double Arena = 1.0;
    public int Budget = 50;
    public int MaxFleet = 6;
    public string Mode = "ffa";
    public bool FriendlyFire;

    /// <summary>
    /// All members are values or an immutable string, so a memberwise copy is fully independent.
    /// </summary>
    public MatchSettings Clone() => (MatchSettings)MemberwiseClone();
}

public sealed class RosterEntry {
    public int Team;
    public string Name = "";
    public string[] Fleet = [];
    public string? Bot;
}

public sealed class SimState {
    public int Frame;
    public int Seed;
    public int W, H;
    public MatchSettings Cfg = new();
    public int NextId = 1;
    public List<Element> Elements = [];
    public List<Element> Spawned = [];
    public List<GameEvent> Events = [];
    public List<Player> Players = [];
    public int TeamsAtStart;
    public int OverTimer = -1;
    public bool Over;
    public int Winner = -1;

    /// <summary>
    /// Frame, Seed and the other scalars come from the memberwise copy; each list and Cfg is then
    /// replaced with a copied version.
    /// </summary>
    public SimState Clone() {
        SimState s = (SimState)MemberwiseClone();
        s.Cfg = Cfg.Clone();
        s.Elements = Elements.ConvertAll(e => e.Clone());
        s.Spawned = Spawned.ConvertAll(e => e.Clone());
        // Events start empty rather than copied, so a step on the clone reports only its own
        // frame's events.
        s.Events = [];
        s.Players = Players.ConvertAll(p => p.Clone());
        return s;
    }
}

public struct FrameInput {
    public int Bits;     // key bits
    public int Select;   // selected slot, -1 otherwise

    /// <summary>
    /// Select defaults to -1, meaning no ship selection for that frame.
    /// </summary>
    public FrameInput(int bits, int select = -1) {
        Bits = bits;
        Select = select;
    }
}
