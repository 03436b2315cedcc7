/*
 * Each Decide call turns one player's view of the shared SimState into a FrameInput. While the
 * player is choosing a ship, it waits a random delay and then picks an unused fleet slot.
 * Otherwise it scans the elements for the nearest visible enemy ship, the nearest closing enemy
 * projectile and the planet, then steers and fires. Escaping the planet overrides everything else.
 * Next come idle drifting when there is no target, then aiming with lead, keeping range, dodging
 * and the ship's own Special rule. The fields carry over between calls, so one instance should
 * serve one player and be called once per frame.
 */
using Lanretia.Core.Sim;

namespace Lanretia.Core.Ai;

/// Utility AI: steer head on at a lead-calculated point, fire when aligned and in range.
/// Level 0 goes dumb (no target leading, drops fire 40% of the time, reactions 3x slower than hard).
public sealed class Bot
{
    /// <summary>
    /// The index in this array is the level, and the constructor falls back to 1 for any name not
    /// listed.
    /// </summary>
    public static readonly string[] Levels = ["easy", "normal", "hard"];
    private readonly int _level;
    private readonly Random _rng;
    /// <summary>
    /// _last holds the buttons from the latest decision, and they are replayed while _hold counts
    /// down.
    /// </summary>
    private int _last;
    private int _hold;
    private int _pickDelay;

    public Bot(string level, int? seed = null)
    {
        int i = Array.IndexOf(Levels, level);
        _level = i >= 0 ? i : 1;
        _rng = seed is int s ? new Random(s) : new Random();
        // Next(30) gives 0..29, so the pick lands on the 24th to 53rd call made in Choose status.
        _pickDelay = 24 + _rng.Next(30);
    }

    /// <summary>
    /// Shortest signed offset on a wrapping axis; for example, a=10, b=90, size=100 gives 80, which
    /// is above 50, so the result is -20.
    /// </summary>
    private static double WrapDelta(int a, int b, int size) { double d = (b - a) % size; if (d > size / 2.0) d -= size; if (d < -size / 2.0) d += size; return d; }

    private readonly record struct Rel(double Dx, double Dy, double D);

    private static Rel RelOf(SimState s, Element from, Element to)
    {
        // The world wraps at W*32 and H*32 position units, and the deltas are divided by 32 before
        // the distance is taken.
        double dx = WrapDelta(from.X, to.X, s.W * 32) / 32.0, dy = WrapDelta(from.Y, to.Y, s.H * 32) / 32.0;
        return new(dx, dy, Math.Sqrt(dx * dx + dy * dy));
    }

    private static int TurnToward(int facing, int desired)
    {
        int d = Fixed.NormFacing(desired - facing);
        // A normalized difference below 8 turns Right and 8 or more turns Left, so a target
        // directly behind turns Left.
        return d == 0 ? 0 : d < 8 ? Buttons.Right : Buttons.Left;
    }

    /// <summary>
    /// Angular distance on a 16-step circle, from 0 to 8; for example, facing 1 and desired 14
    /// gives d=13, so the result is 3.
    /// </summary>
    private static int FacingErr(int facing, int desired) { int d = Fixed.NormFacing(desired - facing); return d > 8 ? 16 - d : d; }

    private static int FacingTo(double dx, double dy) => Fixed.AngleToFacing(Fixed.Arctan((int)Math.Round(dx), (int)Math.Round(dy)));

    public FrameInput Decide(SimState s, int idx)
    {
        // An out-of-range index gets no buttons and -1, the same value used whenever no fleet slot
        // is picked.
        if (idx < 0 || idx >= s.Players.Count) return new(0, -1);
        var p = s.Players[idx];
        if (p.Status == PlayerStatus.Choose)
        {
            if (--_pickDelay > 0) return new(0, -1);
            _pickDelay = 24 + _rng.Next(30);
            var av = Enumerable.Range(0, p.Fleet.Length).Where(i => !p.Used[i]).ToList();
            return av.Count == 0 ? new(0, -1) : new(0, av[_rng.Next(av.Count)]);
        }
        var me = Simulation.ShipOf(s, idx);
        if (me == null || me.Exploding) return new(0, -1);
        int period = new[] { 3, 2, 1 }[_level];
        if (_hold > 0) { _hold--; return new(_last, -1); }
        // The next period-1 calls replay _last, so easy decides every third frame and hard decides
        // every frame.
        _hold = period - 1;
        var def = Ships.All[me.Type];
        var ai = def.Ai;
        int btn = 0;
        // Tactical scan.
        Element? target = null, planet = null;
        Rel tr = default, pr = default;
        double? threat = null; Rel thr = default;
        foreach (var e in s.Elements)
        {
            if (e.K == Kind.Planet) planet = e;
            if (e.K == Kind.Ship && e.Team != me.Team && e.Solid && !e.Cloaked)
            {
                var rr = RelOf(s, me, e);
                if (target == null || rr.D < tr.D) { tr = rr; target = e; }
            }
            else if (e.K is Kind.Proj && e.Team != me.Team && e.Dmg > 0)
            {
                var rr = RelOf(s, me, e);
                if (rr.D > Fixed.Px(160)) continue;
                double vx = (e.Vx - me.Vx) / 32.0, vy = (e.Vy - me.Vy) / 32.0;
                // Relative velocity projected onto the line to the projectile, with the sign
                // flipped; for rr=(10,0) and vx=-2 this gives 2, so the projectile counts as
                // approaching.
                double closing = -(rr.Dx * vx + rr.Dy * vy) / Math.Max(1, rr.D);
                if (closing <= 0) continue;
                if (threat is null || rr.D < threat) { threat = rr.D; thr = rr; }
            }
        }
        bool nearPlanet = false, planetBurn = false;
        if (planet != null)
        {
            pr = RelOf(s, me, planet);
            nearPlanet = pr.D < Mechanics.GravityRadius;
            double vpx = me.Vx / 32.0, vpy = me.Vy / 32.0;
            double vClose = (pr.Dx * vpx + pr.Dy * vpy) / Math.Max(1, pr.D);
            double surf = pr.D - planet.R - me.R;
            // Burn when within 150 of the surface and closing faster than 10, within 90 and
            // closing faster than 4, or within 40 at any speed; both radii are subtracted first.
            planetBurn = surf < Fixed.Px(150) && vClose > 10 || surf < Fixed.Px(90) && vClose > 4 || surf < Fixed.Px(40);
        }
        int facing = me.Facing;
        if (planetBurn)
        {
            int awayB = FacingTo(-pr.Dx, -pr.Dy);
            int prograde = Fixed.AngleToFacing(Fixed.Arctan(me.Vx, me.Vy));
            // Shifts the escape heading two steps toward the side the velocity points to.
            int hintB = Fixed.NormFacing(prograde - awayB) < 8 ? 2 : -2;
            int desB = Fixed.NormFacing(awayB + hintB);
            btn |= TurnToward(facing, desB);
            if (FacingErr(facing, desB) <= 3) btn |= Buttons.Thrust;
            if (def.Id == "warden" && me.Energy >= def.SpecialCost) btn |= Buttons.Special;
            _last = btn;
            return new(btn, -1);
        }
        if (target == null)
        {
            // Frame>>5 splits time into 32-frame blocks, and the bot turns Right during one block
            // in three; thrust holds the summed speed near 400.
            if ((s.Frame >> 5) % 3 == 0) btn |= Buttons.Right;
            if (Math.Abs(me.Vx) + Math.Abs(me.Vy) < 400) btn |= Buttons.Thrust;
            _last = btn;
            return new(btn, -1);
        }
        // Lead calc: two passes refining the projectile travel time.
        double tx = tr.Dx, ty = tr.Dy;
        int ps = ai.ProjSpeed;
        if (ps > 0 && _level != 0)
        {
            // Each pass sets travel time to the distance to the current aim point divided by
            // projectile speed, then moves the aim point along the target's velocity for that
            // time.
            for (int it = 0; it < 2; it++)
            {
                double tt = Math.Sqrt(tx * tx + ty * ty) / ps;
                tx = tr.Dx + target.Vx / 32.0 * tt;
                ty = tr.Dy + target.Vy / 32.0 * tt;
            }
        }
        int desired = FacingTo(tx, ty);
        int err = FacingErr(facing, desired);
        double d = tr.D;
        int steerFacing = desired;
        bool thrust = false;
        if (ai.MinesBehind)
        {
            // Mine layers face directly away from the aim point, retreat inside 320, chase only
            // when aligned beyond 520, and drop weapons when the back faces the target within 420.
            int back = Fixed.NormFacing(desired + 8);
            if (d < Fixed.Px(320)) { steerFacing = back; thrust = true; }
            else if (d > Fixed.Px(520)) thrust = err <= 2;
            if (FacingErr(facing, back) <= 3 && d < Fixed.Px(420)) btn |= Buttons.Weapon;
        }
        else
        {
            double preferred = ai.Range;
            // Closes in beyond 85% of range and flees inside 35% once crew falls below a third.
            if (d > preferred * 0.85) thrust = err <= 2;
            else if (d < preferred * 0.35 && me.Crew < def.MaxCrew / 3)
            {
                steerFacing = Fixed.NormFacing(desired + 8);
                thrust = true;
            }
            // Aim tolerance is 0 when ProjSpeed is 0, 2 inside 90 and 1 otherwise; homing weapons
            // accept up to 4.
            int tol = ps == 0 ? 0 : d < Fixed.Px(90) ? 2 : 1;
            if (d <= ai.Range && (err <= tol || (ai.Homing && err <= 4))) btn |= Buttons.Weapon;
        }
        // Only hard dodges, turning a quarter turn off the threat's bearing, and only when not
        // firing this frame.
        if (threat != null && _level == 2 && threat < Fixed.Px(90) && (btn & Buttons.Weapon) == 0)
        {
            steerFacing = Fixed.NormFacing(FacingTo(thr.Dx, thr.Dy) + 4);
            thrust = true;
        }
        btn |= TurnToward(facing, steerFacing);
        if (thrust) btn |= Buttons.Thrust;
        // Extra thrust when slow and close to the planet.
        if (nearPlanet && pr.D < Fixed.Px(120) && Math.Abs(me.Vx) + Math.Abs(me.Vy) < 600) btn |= Buttons.Thrust;
        if (ai.Special != null && me.SpecialCounter == 0 && me.Energy >= def.SpecialCost)
        {
            bool targetNearPlanet = false;
            if (planet != null)
            {
                var targetToPlanet = RelOf(s, target, planet);
                targetNearPlanet = targetToPlanet.D < planet.R + Fixed.Px(70) && d < Fixed.Px(260);
            }
            var context = new AiContext { S = s, Ship = me, Def = def, Target = target, Dist = d, AimErr = err, ThreatDist = threat, NearPlanet = nearPlanet, TargetNearPlanet = targetNearPlanet };
            if (ai.Special(context)) btn |= Buttons.Special;
        }
        // Easy drops both weapon and special 40% of the time, after every other choice is made.
        if (_level == 0 && _rng.NextDouble() < 0.4) btn &= ~(Buttons.Weapon | Buttons.Special);
        _last = btn;
        return new(btn, -1);
    }
}
