/*
 * Runs custom per-frame updates for weapon elements, chosen by their Beh value: Pre dispatches to
 * homing, mine or drone logic, Hit lets a homing weapon leech crew for its owner, and Touch lets a
 * mine explode on contact. Distances are wrapped deltas shifted down by Fixed.VelocityShift and
 * squared in long before comparing against radii. Mines and drones scan every element in
 * s.Elements on each call.
 */
using System;

namespace Lanretia.Core.Sim;

/// <summary>
/// Per-weapon behaviours that need custom updates (homing, mines, drones).
/// </summary>
public static class Behaviors
{
    public static void Pre(SimState s, Element e)
    {
        // Any other Beh value leaves the element unchanged here.
        switch (e.Beh)
        {
            case Beh.Homing: HomingPre(s, e); break;
            case Beh.Mine: MinePre(s, e); break;
            case Beh.Drone: DronePre(s, e); break;
        }
    }

    /// <summary>A homing weapon's owning ship recovers crew from a leeched target.</summary>
    public static void Hit(SimState s, Element e, Element target)
    {
        if (e.Beh == Beh.Homing && e.Leech > 0 && target.K == Kind.Ship)
        {
            var owner = Mechanics.FindById(s, e.Src);
            // Crew is restored only while the owner is still a living ship, and the Leech event is
            // emitted only in that case.
            if (owner is not null && owner.K == Kind.Ship && owner.Life > 0)
            {
                Mechanics.DeltaCrew(owner, Ships.All[owner.Type], e.Leech);
                Mechanics.Emit(s, new GameEvent { T = Ev.Leech, X = target.Nx, Y = target.Ny, To = owner.Id, N = e.Leech });
            }
        }
    }

    /// <summary>Mines detonate on contact with an enemy ship.</summary>
    public static bool Touch(SimState s, Element e, Element hit)
    {
        if (e.Beh == Beh.Mine && hit.K == Kind.Ship && Mechanics.IsEnemy(hit, e))
        {
            DetonateMine(s, e);
            return true;
        }
        return false;
    }

    // ----- homing: sluggish turn, but accelerating ---------------------

    private static void HomingPre(SimState s, Element e)
    {
        int face = e.Facing;
        // Tw counts down to zero, then tracking runs and Tw resets to TrackWait, so with TrackWait
        // 2 retargeting happens every third frame.
        if (e.Tw > 0) { e.Tw--; }
        else { Mechanics.TrackShip(s, e, ref face); e.Tw = e.TrackWait; }
        e.Facing = face;
        // Life counts down from Life0, so speed grows with age: Spd0 10, SpdAcc 2 and 5 elapsed
        // frames give 20, capped at SpdMax.
        int speed = e.Spd0 + (e.Life0 - e.Life) * e.SpdAcc;
        if (speed > e.SpdMax) speed = e.SpdMax;
        Mechanics.SetVelocityVector(e, speed, face);
    }

    // ----- mines: drift, count down, detonate --------------------------

    private static void MinePre(SimState s, Element e)
    {
        // gentle drag so the drift eventually settles
        e.Vx = e.Vx * 7 / 8;
        // Integer division truncates toward zero, so small drift dies out: 7 becomes 6, and 1 or
        // -1 becomes 0.
        e.Vy = e.Vy * 7 / 8;

        // While Arm counts down, only the proximity trigger is skipped; Touch does not check Arm.
        if (e.Arm > 0) { e.Arm--; return; }

        foreach (var o in s.Elements)
        {
            if (o.K != Kind.Ship || !o.Solid || !Mechanics.IsEnemy(o, e)) continue;
            int dx = Mechanics.WrapDx(s, e.Nx, o.Nx) >> Fixed.VelocityShift;
            int dy = Mechanics.WrapDy(s, e.Ny, o.Ny) >> Fixed.VelocityShift;
            long rr = e.Trig + o.R;
            // Triggers when the ship's radius overlaps the mine's Trig radius.
            if ((long)dx * dx + (long)dy * dy <= rr * rr)
            {
                DetonateMine(s, e);
                return;
            }
        }
    }

    private static void DetonateMine(SimState s, Element e)
    {
        foreach (var o in s.Elements)
        {
            // Planets, finished elements and friendly elements are skipped, but solid non-ship
            // enemies still take blast damage.
            if (!o.Solid || o.Fin || !Mechanics.IsEnemy(o, e) || o.K == Kind.Planet) continue;
            int dx = Mechanics.WrapDx(s, e.Nx, o.Nx) >> Fixed.VelocityShift;
            int dy = Mechanics.WrapDy(s, e.Ny, o.Ny) >> Fixed.VelocityShift;
            long rr = e.BlastR + o.R;
            if ((long)dx * dx + (long)dy * dy > rr * rr) continue;
            Mechanics.DoDamage(s, o, e.BlastDmg, e.Owner);
            int face = Fixed.Arctan(dx, dy);
            if (o.K == Kind.Ship) { o.FAtMax = false; o.FBeyond = false; }
            Mechanics.DeltaVelocity(o, Fixed.Cosine(face, Fixed.W2V(10)), Fixed.Sine(face, Fixed.W2V(10)));
        }
        Mechanics.Emit(s, new GameEvent { T = Ev.Blast, X = e.Nx, Y = e.Ny, Size = 3, C = Look.Mine });
        // Clearing Solid makes later proximity and blast scans, which require Solid, ignore this
        // mine.
        e.Gone = true; e.Solid = false; e.Life = 0;
    }

    // ----- escort drone: trails its parent, zaps the nearest enemy -----

    private static void DronePre(SimState s, Element e)
    {
        if (e.Fw > 0) e.Fw--;

        // nearest enemy ship
        Element? best = null;
        long bestD = long.MaxValue;
        foreach (var o in s.Elements)
        {
            if (o.K != Kind.Ship || !o.Solid || !Mechanics.IsEnemy(o, e) || o.Cloaked) continue;
            int ddx = Mechanics.WrapDx(s, e.Nx, o.Nx) >> Fixed.VelocityShift;
            int ddy = Mechanics.WrapDy(s, e.Ny, o.Ny) >> Fixed.VelocityShift;
            long d = (long)ddx * ddx + (long)ddy * ddy;
            if (d < bestD) { bestD = d; best = o; }
        }
        // Cloaked enemies are never picked, so with none visible the drone falls back to following
        // its parent ship.
        if (best is null)
        {
            var parent = Mechanics.FindById(s, e.Src);
            if (parent is not null && parent.K == Kind.Ship) best = parent;
        }
        if (best is null) return;

        int dx = Mechanics.WrapDx(s, e.Nx, best.Nx);
        int dy = Mechanics.WrapDy(s, e.Ny, best.Ny);
        int aim = Fixed.Arctan(dx, dy);
        int dist = Fixed.Isqrt((long)(dx >> Fixed.VelocityShift) * (dx >> Fixed.VelocityShift) + (long)(dy >> Fixed.VelocityShift) * (dy >> Fixed.VelocityShift));
        // Following a same-team parent makes hostile false, which picks the 60-pixel follow range
        // and disables firing.
        bool hostile = best.Team != e.Team;

        int targetFace;
        int spd0;
        // Far away the drone heads straight in at speed 42; close in, it aims 12 angle units off
        // the bearing at speed 30.
        if (dist > Fixed.Px(hostile ? 110 : 60)) { targetFace = Fixed.AngleToFacing(aim); spd0 = 42; }
        else { targetFace = Fixed.AngleToFacing(aim + 16 - 4); spd0 = 30; }

        int turn = Fixed.NormFacing(targetFace - e.Facing);
        // Facing moves at most one step per frame: a normalized difference from 1 to 7 steps up,
        // any larger one steps down.
        if (turn != 0) e.Facing = Fixed.NormFacing(e.Facing + (turn < 8 ? 1 : -1));
        Mechanics.SetVelocityVector(e, spd0, e.Facing);

        if (hostile && e.Fw == 0 && dist < Fixed.Px(150))
        {
            // Laser length is dist/4 + 6, capped at 150, so dist 100 gives 31.
            Mechanics.SpawnLaser(s, e, Math.Min(150, (dist >> 2) + 6), 1, Look.Drone, 3, aim);
            Mechanics.Sound(s, "zap", e);
            // Eighteen frames of cooldown, counted down at the top of DronePre.
            e.Fw = 18;
        }
    }
}
