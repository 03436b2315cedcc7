using Lanretia.Core.Sim;

namespace Lanretia.Tests.Core;

/// <summary>Matches built and stepped through Simulation, with ships put where a test needs them.</summary>
internal static class Arena
{
    public static readonly MatchSettings Empty = new() { Planet = false, Asteroids = 0 };

    public static SimState Match(MatchSettings cfg, params string[][] fleets) => Simulation.CreateState(cfg,
        fleets.Select((f, i) => new RosterEntry { Name = "P" + i, Team = i, Fleet = f }).ToArray(), 7);

    /// <summary>A match whose ships have warped in (15 frames).</summary>
    public static SimState Arrived(MatchSettings cfg, params string[][] fleets)
    {
        var s = Match(cfg, fleets);
        Run(s, 15);
        return s;
    }

    public static List<GameEvent> Run(SimState s, int frames, params int[] bits)
    {
        var events = new List<GameEvent>();
        for (int i = 0; i < frames; i++)
            events.AddRange(Simulation.Step(s, Enumerable.Range(0, s.Players.Count).Select(p => new FrameInput(p < bits.Length ? bits[p] : 0)).ToArray()));
        return events;
    }

    public static Element Ship(SimState s, int player) => Simulation.ShipOf(s, player)!;

    /// <summary>Puts a player's ship at world pixel (x, y), at rest, facing f (0 is up).</summary>
    public static Element Put(SimState s, int player, int x, int y, int facing = 0)
    {
        var e = Ship(s, player);
        e.X = e.Nx = Fixed.W2V(x);
        e.Y = e.Ny = Fixed.W2V(y);
        e.Vx = e.Vy = 0;
        e.Facing = facing;
        return e;
    }

    public static IEnumerable<Element> Owned(SimState s, int player, Look look) =>
        s.Elements.Where(e => e.Owner == player && e.Look == look && !e.Gone);
}
