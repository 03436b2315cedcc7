/*
 * Per-element physics and combat helpers that the ship definitions call into: spawning and lookup,
 * event emission, velocity setting, thrust, energy, crew, damage and target tracking. All state
 * lives in the SimState passed in. Rand advances its single seed, NewElement takes ids from its
 * counter and queues new elements in Spawned, and events go into its Events list. WrapDx and
 * WrapDy measure element coordinates against arena size times VelocityScale. Spawn offsets given
 * in display units are therefore converted with W2V(Px(...)).
 */
namespace Lanretia.Core.Sim;

/// <summary>The ship flight model — inertia, turning, gravity, energy, crew.</summary>
public static class Mechanics
{
    public const int Fps = 24;
    public const double FrameMs = 1000.0 / Fps;
    public const int BaseW = 8192, BaseH = 7680;
    public const int CollisionTurnWait = 1, CollisionThrustWait = 3;
    public const int ExplosionFrames = 36;
    public const int HyperjumpLife = 15;
    public const int PlanetMass = 200;

    public static readonly int GravityRadius = Fixed.Px(255);
    public static readonly int GravityAccel = Fixed.W2V(1);
    /// <summary>Top speed a ship may reach while in a gravity well.</summary>
    public static readonly int MaxAllowedSpeed = Fixed.W2V(Fixed.Px(18));
    public static readonly int PlanetRadius = Fixed.Px(19);
    public static readonly int AsteroidRadius = Fixed.Px(6);

    public static int Rand(SimState s)
    {
        // Every call advances the state's one seed, so the same starting seed replays the same
        // sequence.
        s.Seed = Fixed.NextRandom(s.Seed);
        return s.Seed;
    }

    public static Element NewElement(SimState s, Element e)
    {
        // Nx/Ny start equal to X/Y. The element sits in Spawned rather than Elements, which is why
        // FindById and OwnedCount search both.
        e.Id = s.NextId++;
        e.Nx = e.X; e.Ny = e.Y;
        s.Spawned.Add(e);
        return e;
    }

    /// <summary>Finds an element by id, including ones spawned but not yet added.</summary>
    public static Element? FindById(SimState s, int id)
    {
        // Id 0 means no element; TrackShip stores 0 in Tgt when it finds nothing.
        if (id == 0) return null;
        foreach (var e in s.Elements) if (e.Id == id) return e;
        foreach (var e in s.Spawned) if (e.Id == id) return e; // not yet animated
        return null;
    }

    public static void Emit(SimState s, GameEvent ev) => s.Events.Add(ev);
    public static void Sound(SimState s, string name, Element at) =>
        s.Events.Add(new GameEvent { T = Ev.Snd, Name = name, X = at.Nx, Y = at.Ny });

    public static void ZeroVelocity(Element e) { e.Vx = 0; e.Vy = 0; e.Ang = 0; }

    /// <summary>SetVelocityVector: magnitude (w2v) along a facing of the compass.</summary>
    public static void SetVelocityVector(Element e, int magnitude, int facing)
    {
        int angle = Fixed.FacingToAngle(Fixed.NormFacing(facing));
        // Magnitude is given unscaled: SetVelocityVector(e, 84, 4) gives angle 16, Vx = 84 * 32 =
        // 2688 and Vy = 0.
        int m = Fixed.W2V(magnitude);
        e.Vx = Fixed.Cosine(angle, m);
        e.Vy = Fixed.Sine(angle, m);
        e.Ang = angle;
    }

    /// <summary>SetVelocityComponents: a zero vector is stored with the full-circle angle.</summary>
    public static void SetVelocityComponents(Element e, int dx, int dy)
    {
        int angle = Fixed.Arctan(dx, dy);
        // Arctan's FullCircle marker means both components are zero, and Ang then holds 64 rather
        // than a direction.
        if (angle == Fixed.FullCircle) { e.Vx = 0; e.Vy = 0; }
        else { e.Vx = dx; e.Vy = dy; }
        e.Ang = angle;
    }

    public static void DeltaVelocity(Element e, int dx, int dy) => SetVelocityComponents(e, e.Vx + dx, e.Vy + dy);

    static long Vsq(long dx, long dy) => dx * dx + dy * dy;

    /// <summary>Forward thrust with turn blending. Returns (at max speed, beyond max speed).</summary>
    public static (bool atMax, bool beyond) InertialThrust(Element ship, ShipDef def)
    {
        int angle = Fixed.FacingToAngle(ship.Facing);
        int angleDiff = ship.Ang;
        int maxSpeed = def.MaxThrust;
        int inc = def.ThrustInc;
        // When one increment equals top speed, thrust jumps straight to MaxThrust along the
        // facing.
        if (inc == maxSpeed) { SetVelocityVector(ship, maxSpeed, ship.Facing); return (true, false); }

        // Returns the stored flags unchanged when already flying along the facing at or beyond top
        // speed outside gravity. Turning moves the facing angle off Ang and ends this shortcut.
        if (angleDiff == angle && (ship.FAtMax || ship.FBeyond) && !ship.FGrav)
            return (ship.FAtMax, ship.FBeyond);

        inc = Fixed.W2V(inc);
        int vx = ship.Vx, vy = ship.Vy;
        long oldSpeedSq = Vsq(vx, vy);
        int tvx = vx + Fixed.Cosine(angle, inc);
        int tvy = vy + Fixed.Sine(angle, inc);
        long newSpeedSq = Vsq(tvx, tvy);
        long maxSpeedSq = Vsq(Fixed.W2V(maxSpeed), 0);

        // Trace for kestrel (MaxThrust 40, ThrustInc 8, facing angle 16): each push adds 256 to Vx
        // and reaches exactly 1280 = 40 * 32 on the fifth push, which is accepted. The sixth push
        // gives 1536, fails both tests below, and lands in the along-facing branch, which resets
        // speed to 1280.
        if (newSpeedSq <= maxSpeedSq) { SetVelocityComponents(ship, tvx, tvy); return (false, false); }
        // Going over the limit is still accepted inside a gravity well up to MaxAllowedSpeed, or
        // when the push lowers speed; both cases report beyond.
        if ((ship.FGrav && newSpeedSq <= (long)MaxAllowedSpeed * MaxAllowedSpeed) || newSpeedSq < oldSpeedSq)
        { SetVelocityComponents(ship, tvx, tvy); return (true, true); }

        if (angleDiff == angle)
        {
            // Clamps back to exactly top speed only if the old speed was within it; a ship already
            // faster keeps its velocity.
            if (oldSpeedSq <= maxSpeedSq) SetVelocityVector(ship, maxSpeed, ship.Facing);
            return (true, false);
        }

        var temp = new Element { Vx = ship.Vx, Vy = ship.Vy, Ang = ship.Ang };
        // Turn blend: adds half an increment along the facing and removes a full increment along
        // the current heading. This bends the velocity toward the facing while shedding speed.
        DeltaVelocity(temp,
            Fixed.Cosine(angle, inc >> 1) - Fixed.Cosine(angleDiff, inc),
            Fixed.Sine(angle, inc >> 1) - Fixed.Sine(angleDiff, inc));
        newSpeedSq = Vsq(temp.Vx, temp.Vy);
        if (newSpeedSq <= maxSpeedSq)
        {
            ship.Vx = temp.Vx; ship.Vy = temp.Vy; ship.Ang = temp.Ang;
            return (false, false);
        }
        // If even the blend stays over the limit, it is kept only when it slows the ship.
        if (newSpeedSq < oldSpeedSq) { ship.Vx = temp.Vx; ship.Vy = temp.Vy; ship.Ang = temp.Ang; }
        return (true, true);
    }

    /// <summary>Energy gauge: spending fails when short; gains are capped at the maximum.</summary>
    public static bool DeltaEnergy(Element ship, ShipDef def, int delta)
    {
        // Gains are trimmed to the room left. A spend larger than stored energy fails, sets
        // FLowEnergy and leaves Energy and EnergyCounter untouched. With Energy 3, delta -4 fails
        // and delta -3 ends at 0.
        if (delta >= 0) { if (ship.Energy + delta > def.MaxEnergy) delta = def.MaxEnergy - ship.Energy; }
        else if (-delta > ship.Energy) { ship.FLowEnergy = true; return false; }
        ship.FLowEnergy = false;
        ship.Energy += delta;
        // Any successful change, including a gain or zero, restarts the EnergyCounter wait.
        ship.EnergyCounter = def.EnergyWait;
        return true;
    }

    public static bool DeltaCrew(Element ship, ShipDef def, int delta)
    {
        // Crew is clamped to 0..MaxCrew, and the result is false once no crew is left.
        ship.Crew = Math.Max(0, Math.Min(def.MaxCrew, ship.Crew + delta));
        return ship.Crew > 0;
    }

    /// <summary>
    /// PlanetMass 200 qualifies, while missiles take Mass from their damage and drones are set to
    /// Mass 1.
    /// </summary>
    public static bool IsGravityMass(Element e) => e.Mass > 100;

    /// <summary>Damage resolution: an active shield blocks all damage;
    /// whoever dealt the last hit scores the kill.</summary>
    public static void DoDamage(SimState s, Element e, int dmg, int srcOwner = -1)
    {
        if (dmg <= 0) return;
        if (e.K == Kind.Ship)
        {
            // Shield above 0 or Life 0 stops every effect, including damage credit and LastHitBy.
            if (e.Shield > 0 || e.Life == 0) return;
            int prev = e.Crew;
            e.Crew = Math.Max(0, e.Crew - dmg);
            var victim = s.Players[e.Owner];
            if (srcOwner >= 0 && srcOwner != e.Owner && srcOwner < s.Players.Count)
                s.Players[srcOwner].Dmg += prev - e.Crew;
            // A source of -1 leaves LastHitBy alone, so a sourceless final blow still gives the
            // kill to the earlier hitter.
            if (srcOwner >= 0) e.LastHitBy = srcOwner;
            if (e.Crew == 0)
            {
                e.Life = 0; e.Solid = false;
                int killer = e.LastHitBy;
                // Kills are counted only for a different owner on another team. The Kill event is
                // emitted for every death, whatever killer holds.
                if (killer >= 0 && killer != e.Owner && killer < s.Players.Count && s.Players[killer].Team != victim.Team)
                    s.Players[killer].Kills++;
                Emit(s, new GameEvent { T = Ev.Kill, Killer = killer, Victim = e.Owner, Name = e.Type, X = e.Nx, Y = e.Ny });
            }
        }
        else if (!IsGravityMass(e)) // gravity wells are immune
        {
            // Non-ship elements lose Hp and die once damage reaches or exceeds it.
            if (dmg < e.Hp) e.Hp -= dmg;
            else { e.Hp = 0; e.Life = 0; e.Solid = false; }
        }
    }

    public static Element SpawnMissile(SimState s, Element src, MissileSpec o)
    {
        int a = o.Angle ?? Fixed.FacingToAngle(src.Facing);
        int lat = Fixed.W2V(Fixed.Px(o.Lateral));
        // Lateral is applied at angle + Quadrant, a quarter turn on this compass. For heading 0
        // (-Y), a positive Lateral shifts toward +X.
        int ox = src.Nx + Fixed.Cosine(a, Fixed.W2V(Fixed.Px(o.Offset))) + Fixed.Cosine(a + Fixed.Quadrant, lat);
        int oy = src.Ny + Fixed.Sine(a, Fixed.W2V(Fixed.Px(o.Offset))) + Fixed.Sine(a + Fixed.Quadrant, lat);
        int speed = Fixed.W2V(o.Speed);
        int vx = Fixed.Cosine(a, speed), vy = Fixed.Sine(a, speed);
        // X/Y start one velocity step behind the launch point, and Mass and Dmg both take the
        // spec's Damage.
        var m = new Element
        {
            K = Kind.Proj, Owner = src.Owner, Team = src.Team,
            X = ox - vx, Y = oy - vy, Vx = vx, Vy = vy, Ang = Fixed.Arctan(vx, vy), Facing = Fixed.AngleToFacing(a) & 0xF,
            R = Fixed.Px(o.Radius), Mass = o.Damage, Dmg = o.Damage, Hp = o.Hp, Life = o.Life, Life0 = o.Life,
            Fin = true, Ign = true, Beh = o.Beh, Look = o.Look, Blast = o.Blast, Src = src.Id,
        };
        return NewElement(s, m);
    }

    public static Element SpawnLaser(SimState s, Element src, int length, int damage, Look look, int offset = 0, int? angleOverride = null)
    {
        int a = angleOverride ?? Fixed.FacingToAngle(src.Facing);
        int ox = src.Nx + Fixed.Cosine(a, Fixed.W2V(Fixed.Px(offset)));
        int oy = src.Ny + Fixed.Sine(a, Fixed.W2V(Fixed.Px(offset)));
        // The beam's length vector is stored as its velocity: length 96 gives magnitude 96 * 4 *
        // 32 = 12288.
        int vx = Fixed.Cosine(a, Fixed.W2V(Fixed.Px(length)));
        int vy = Fixed.Sine(a, Fixed.W2V(Fixed.Px(length)));
        var l = new Element
        {
            K = Kind.Laser, Owner = src.Owner, Team = src.Team,
            X = ox, Y = oy, Vx = vx, Vy = vy, Ang = Fixed.Arctan(vx, vy),
            R = 0, Mass = damage, Dmg = damage, Hp = 1, Life = 1, Fin = true, Ign = true,
            Look = look,
        };
        return NewElement(s, l);
    }

    // Wrapped displacement from a to b across the arena
    public static int WrapDx(SimState s, int a, int b) => Fixed.WrapDelta(b - a, s.W * Fixed.VelocityScale);
    public static int WrapDy(SimState s, int a, int b) => Fixed.WrapDelta(b - a, s.H * Fixed.VelocityScale);

    public static bool IsEnemy(Element a, Element b) => a.Team != b.Team;

    /// <summary>Turns the facing one step toward the nearest visible enemy ship;
    /// returns the facing delta to it, or -1 when there is none.</summary>
    public static int TrackShip(SimState s, Element tracker, ref int facing)
    {
        long best = 0;
        int bestDelta = -1, bestId = 0;
        int from = facing;

        // Keeps the closest candidate by Manhattan distance on wrapped deltas. delta counts how
        // many facings clockwise the target lies from the facing at entry.
        void Consider(Element t)
        {
            if (t.K != Kind.Ship || !t.Solid || t.Life == 0 || t.Crew <= 0) return;
            if (!IsEnemy(t, tracker) || t.Cloaked) return;
            int dx = WrapDx(s, tracker.Nx, t.Nx), dy = WrapDy(s, tracker.Ny, t.Ny);
            int delta = Fixed.NormFacing(Fixed.AngleToFacing(Fixed.Arctan(dx, dy)) - from);
            long dist = Math.Abs((long)dx) + Math.Abs((long)dy);
            if (best == 0 || dist < best) { best = dist; bestDelta = delta; bestId = t.Id; }
        }

        var last = FindById(s, tracker.Tgt);
        // A remembered target that still qualifies wins outright. The full scan runs only when Tgt
        // no longer qualifies, so a closer newcomer is ignored meanwhile.
        if (last != null) Consider(last);
        if (bestId == 0) foreach (var t in s.Elements) Consider(t);

        // Tgt becomes 0 when nothing qualifies, and the method then returns -1.
        tracker.Tgt = bestId;
        if (bestDelta > 0)
        {
            // Delta 8 means directly behind and picks a direction from Rand; under 8 adds 1 and
            // over 8 subtracts 1. From facing 2, a target at facing 0 gives delta 14, and facing
            // becomes 1.
            if (bestDelta == Fixed.NumFacings >> 1) facing += ((Rand(s) & 1) != 0) ? 1 : -1;
            else if (bestDelta < Fixed.NumFacings >> 1) facing++;
            else facing--;
            facing = Fixed.NormFacing(facing);
        }
        return bestDelta;
    }
}
