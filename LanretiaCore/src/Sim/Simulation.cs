/*
 * Runs a frame-by-frame arena match. CreateState builds a SimState from settings and a roster,
 * seeds asteroids and an optional planet, and starts each player's first warp. Step advances one
 * frame: player timers and picks, flushing deferred spawns, per-element prediction of the next
 * position into Nx/Ny, a swept collision pass resolved in time order, ship firing and planet
 * gravity, repeated passes for elements spawned along the way, and finally wrapping, flag resets
 * and removal of gone elements. The per-frame flags Coll, Defy and App live on each element across
 * these stages, and Hash and ShipOf read the resulting state.
 */
namespace Lanretia.Core.Sim;

/// <summary>
/// Frame pipeline: player phases, element updates, and collision detection swept continuously
/// across each tick.
/// </summary>
public static class Simulation
{
    /// <summary>
    /// Frames a player has to pick the next ship after losing one; when the countdown runs out
    /// UpdatePlayers picks the first unused slot automatically.
    /// </summary>
    public const int ChooseFrames = 240;
    /// <summary>
    /// Frames between CheckGameOver detecting an end condition and setting Over.
    /// </summary>
    public const int GameOverDelay = 72;
    /// <summary>
    /// Pixels of relative motion per overlap sample in Sweep's polygon scan; 12 px of motion over
    /// the whole tick gives ceil(12/5) = 3 samples.
    /// </summary>
    private const double SampleStep = 5;

    #region Initialization

    public static SimState CreateState(MatchSettings settings, IReadOnlyList<RosterEntry> roster, int seed)
    {
        var cfg = settings.Clone();
        // The seed is mapped into 1..2147483646 through an unsigned modulo: -1 becomes 4294967295
        // % 2147483646 = 3, plus 1 gives 4, and 0 becomes 1. Width and height are rounded down to
        // multiples of 64, so a scaled size of 1000 becomes 960.
        var s = new SimState
        {
            Seed = (int)((uint)seed % 2147483646u) + 1,
            W = (int)(Mechanics.BaseW * cfg.Arena) / 64 * 64,
            H = (int)(Mechanics.BaseH * cfg.Arena) / 64 * 64,
            Cfg = cfg,
        };

        for (int i = 0; i < roster.Count; i++)
        {
            var r = roster[i];
            // Outside "teams" mode each player's team is its own index, so every player is an
            // opponent of every other. Used runs parallel to Fleet and marks slots already flown.
            s.Players.Add(new Player
            {
                Idx = i,
                Name = r.Name,
                Team = cfg.Mode == "teams" ? r.Team : i,
                Fleet = r.Fleet.ToArray(),
                Used = new bool[r.Fleet.Length],
                Status = PlayerStatus.Choose,
            });
        }
        // CheckGameOver uses this count to decide whether the match ends at one remaining team or
        // at none.
        s.TeamsAtStart = s.Players.Select(p => p.Team).Distinct().Count();

        for (int i = 0; i < cfg.Asteroids; i++)
            SpawnAsteroid(s);
        if (cfg.Planet)
            SpawnPlanet(s);
        // FlushSpawned runs before any warp begins, so FindSpawnPoint, which scans only Elements,
        // can keep ships clear of the asteroids and planet.
        FlushSpawned(s);

        // A player with an empty fleet is Out from the start; every other player begins warping in
        // with slot 0.
        foreach (var p in s.Players)
            if (p.Fleet.Length > 0) BeginWarp(s, p, 0);
            else p.Status = PlayerStatus.Out;
        return s;
    }

    private static void SpawnPlanet(SimState s)
    {
        var e = Mechanics.NewElement(s, new Element
        {
            K = Kind.Planet,
            Hp = 200, Mass = Mechanics.PlanetMass, Life = 2, R = Mechanics.PlanetRadius, Hue = Mechanics.Rand(s) % 360,
        });
        // The planet sits at the arena centre. Nx/Ny are set together with X/Y so it has no
        // pending movement before its first Preprocess.
        e.Nx = e.X = Fixed.W2V(s.W / 2);
        e.Ny = e.Y = Fixed.W2V(s.H / 2);
    }

    private static void SpawnAsteroid(SimState s)
    {
        // Bit 0 of one random value chooses between the left/right edges and the top/bottom edges,
        // and bit 1 chooses the side: dir = 3 enters at x = 0 with a random y, and dir = 0 enters
        // at y = H - 1 with a random x.
        int dir = Mechanics.Rand(s);
        int x, y;
        if ((dir & 1) != 0)
        {
            x = ((dir & 2) != 0) ? 0 : s.W - 1;
            y = Mechanics.Rand(s) % s.H;
        }
        else
        {
            x = Mechanics.Rand(s) % s.W;
            y = ((dir & 2) != 0) ? 0 : s.H - 1;
        }
        var e = Mechanics.NewElement(s, new Element
        {
            K = Kind.Asteroid,
            Hp = 1, Mass = 3,
            R = Mechanics.AsteroidRadius,
            X = Fixed.W2V(x), Y = Fixed.W2V(y),
        });
        // Speed is 4 to 11 pixels per frame, taken from the low three bits, on a random heading.
        int speed = Fixed.Px((Mechanics.Rand(s) & 7) + 4);
        int vel = Mechanics.Rand(s);
        Mechanics.SetVelocityVector(e, speed, vel);
        e.Rot = Fixed.NormFacing(Mechanics.Rand(s));
        // Spin is the number of frames to wait between rotation steps, and Tw counts it down in
        // AsteroidPreprocess. SpinDir comes from bit 7 and is either -1 or +1.
        e.Spin = Mechanics.Rand(s) & 3;
        e.SpinDir = ((Mechanics.Rand(s) & 128) != 0) ? -1 : 1;
        e.Tw = e.Spin;
        e.Shape = Mechanics.Rand(s) % 4;
    }

    /// <summary>Flush deferred spawns (asteroids/planet created outside the frame loop).</summary>
    private static void FlushSpawned(SimState s)
    {
        // A flushed element gets Nx = X and Ny = Y, so it has no movement until Preprocess adds
        // its velocity.
        foreach (var e in s.Spawned)
        {
            e.Nx = e.X;
            e.Ny = e.Y;
            s.Elements.Add(e);
        }
        // Spawned is cleared only after the loop, because the list cannot change while it is being
        // enumerated.
        s.Spawned.Clear();
    }

    #endregion

    #region Player phases

    /// <summary>
    /// Returns the lowest fleet slot not yet used, or -1 when all are used. The Choose timeout and
    /// ShipDestroyed read -1 as an exhausted fleet and mark the player Out.
    /// </summary>
    private static int NextUnused(Player p)
    {
        for (int i = 0; i < p.Fleet.Length; i++)
            if (!p.Used[i]) return i;
        return -1;
    }

    /// <summary>Choose a point at or above the minimum safe distance, maximizing clearance from enemy
    /// ships and warps and staying out of any gravity well.</summary>
    private static (int X, int Y) FindSpawnPoint(SimState s, int radius, int team)
    {
        (int, int)? best = null;
        // Tries up to 40 random points. A point is rejected if it lies inside the gravity radius
        // of a gravity mass, or within R + ship radius + 20 px of any solid element. Among the
        // rest, the best point has the largest squared distance to the nearest enemy ship or enemy
        // warp-in point, capped at minSafe.
        long bestClearance = -1;
        // The cap is in the same squared units as d2, so any candidate 700 px or more from all
        // enemies scores exactly minSafe and ends the search at once.
        long minSafe = (long)Fixed.Px(700) * Fixed.Px(700);
        for (int attempt = 0; attempt < 40; attempt++)
        {
            int x = Fixed.W2V(Mechanics.Rand(s) % s.W);
            int y = Fixed.W2V(Mechanics.Rand(s) % s.H);
            bool safe = true;
            long clearance = long.MaxValue;
            foreach (var e in s.Elements)
            {
                if (!e.Solid || e.Gone) continue;
                // WrapDelta gives the shorter signed difference across the wrapping arena, so an
                // element just past the opposite edge still counts as close.
                long hdx = Fixed.WrapDelta(e.X - x, s.W * Fixed.VelocityScale) >> Fixed.VelocityShift;
                long hdy = Fixed.WrapDelta(e.Y - y, s.H * Fixed.VelocityScale) >> Fixed.VelocityShift;
                long d2 = hdx * hdx + hdy * hdy;
                if (Mechanics.IsGravityMass(e) && d2 <= (long)Mechanics.GravityRadius * Mechanics.GravityRadius) { safe = false; break; }
                long safeDist = e.R + Fixed.Px(radius) + Fixed.Px(20);
                if (d2 < safeDist * safeDist) { safe = false; break; }
                // Only enemy ships affect the score. Friendly ships and non-ships only have to
                // respect the hard safeDist rejection.
                if (e.K == Kind.Ship && e.Team != team) clearance = Math.Min(clearance, d2);
            }
            // Enemy players still warping count as occupied spots, because their ship will appear
            // at Warp.X/Warp.Y.
            foreach (var other in s.Players)
            {
                if (other.Status != PlayerStatus.Warp || other.Warp == null || other.Team == team) continue;
                long hdx = Fixed.WrapDelta(other.Warp.X - x, s.W * Fixed.VelocityScale) >> Fixed.VelocityShift;
                long hdy = Fixed.WrapDelta(other.Warp.Y - y, s.H * Fixed.VelocityScale) >> Fixed.VelocityShift;
                clearance = Math.Min(clearance, hdx * hdx + hdy * hdy);
            }
            if (!safe) continue;
            long score = Math.Min(clearance, minSafe);
            if (score > bestClearance)
            {
                bestClearance = score;
                best = (x, y);
            }
            if (score >= minSafe) break;
        }
        // If all 40 attempts were rejected, the fallback is a random point with no checks at all.
        return best ?? (Fixed.W2V(Mechanics.Rand(s) % s.W), Fixed.W2V(Mechanics.Rand(s) % s.H));
    }

    /// <summary>
    /// Marks the slot used, picks the arrival point and facing now, and sets Timer to HyperjumpLife
    /// frames. UpdatePlayers counts that down to zero and then calls SpawnShip.
    /// </summary>
    private static void BeginWarp(SimState s, Player p, int slot)
    {
        string type = p.Fleet[slot];
        var def = Ships.All[type];
        p.Used[slot] = true;
        var pt = FindSpawnPoint(s, def.Radius, p.Team);
        p.Status = PlayerStatus.Warp;
        p.Timer = Mechanics.HyperjumpLife;
        p.Warp = new WarpInfo { X = pt.X, Y = pt.Y, Facing = Fixed.NormFacing(Mechanics.Rand(s)), Type = type };
        // The Warp event gives the renderer the arrival point while the ship is still in transit.
        Mechanics.Emit(s, new GameEvent { T = Ev.Warp, P = p.Idx, X = pt.X, Y = pt.Y });
    }

    private static void SpawnShip(SimState s, Player p)
    {
        // The ship materialises at the point and facing chosen in BeginWarp, with full crew and
        // energy. ShipId is recorded so ShipDestroyed and ShipOf can find this element, and Warp
        // is cleared because the Active status no longer needs it.
        var w = p.Warp!;
        var def = Ships.All[w.Type];
        var e = Mechanics.NewElement(s, new Element
        {
            K = Kind.Ship,
            Type = w.Type, Owner = p.Idx, Team = p.Team,
            X = w.X, Y = w.Y, R = Fixed.Px(def.Radius), Mass = def.Mass,
            Ign = true, Facing = w.Facing,
            Crew = def.MaxCrew, Energy = def.MaxEnergy,
        });
        Mechanics.Emit(s, new GameEvent { T = Ev.Arrive, X = w.X, Y = w.Y, P = p.Idx, Id = e.Id });
        p.ShipId = e.Id;
        p.Status = PlayerStatus.Active;
        p.Warp = null;
    }

    private static void UpdatePlayers(SimState s, IReadOnlyList<FrameInput> inputs)
    {
        foreach (var p in s.Players)
        {
            // A player with no input entry gets FrameInput(0, -1): no buttons, and a selection
            // below zero that the Choose branch ignores.
            var input = p.Idx < inputs.Count ? inputs[p.Idx] : new FrameInput(0, -1);
            // LastInput is stored here and read later in the same frame by ShipPreprocess. This is
            // why UpdatePlayers runs before Preprocess in Step.
            p.LastInput = input.Bits;
            if (p.Status == PlayerStatus.Choose)
            {
                // A valid, unused selection starts the warp at once. Otherwise Timer counts down
                // from ChooseFrames, and on expiry the first unused slot is flown, or the player
                // goes Out if none remain.
                int sel = input.Select;
                if (sel >= 0 && sel < p.Fleet.Length && !p.Used[sel])
                    BeginWarp(s, p, sel);
                else if (--p.Timer <= 0)
                {
                    int next = NextUnused(p);
                    if (next >= 0) BeginWarp(s, p, next);
                    else p.Status = PlayerStatus.Out;
                }
            }
            else if (p.Status == PlayerStatus.Warp)
            {
                // Active and Out players need nothing here. Their ships, if any, are driven
                // through the element pipeline.
                if (--p.Timer <= 0) SpawnShip(s, p);
            }
        }
    }

    private static void ShipDestroyed(SimState s, Element ship)
    {
        // Runs only on the second Death stage, once the explosion has finished. The ShipId check
        // ignores any ship element that is not the player's current ship.
        var p = s.Players[ship.Owner];
        if (p.ShipId != ship.Id) return;
        p.ShipId = 0;
        if (NextUnused(p) >= 0)
        {
            p.Status = PlayerStatus.Choose;
            p.Timer = ChooseFrames;
        }
        else p.Status = PlayerStatus.Out;
    }

    #endregion

    #region Element processing

    private static void ShipPreprocess(SimState s, Element e)
    {
        var def = Ships.All[e.Type];
        // The previous input and facing are kept. Sweep uses PFacing to tell overlaps caused by
        // turning this frame from overlaps that already existed.
        e.PInp = e.Inp;
        e.PFacing = e.Facing;
        // While App is set the ship gets no input. Step clears App at the end of every frame.
        e.Inp = e.App ? 0 : s.Players[e.Owner].LastInput;
        e.Thrusting = false;

        // EnergyCounter delays regeneration. Once it is zero, regeneration applies whenever energy
        // is below max, and a negative regen keeps draining energy even at max.
        if (e.EnergyCounter > 0)
            e.EnergyCounter--;
        else if (e.Energy < def.MaxEnergy || def.EnergyRegen < 0)
            Mechanics.DeltaEnergy(e, def, def.EnergyRegen);

        def.Pre?.Invoke(s, e);

        if (e.TurnWait > 0)
            e.TurnWait--;
        else if ((e.Inp & (Buttons.Left | Buttons.Right)) != 0)
        {
            // One facing step per turn, then TurnWait frames of pause. If both Left and Right are
            // held, Left wins and the ship turns by -1.
            e.Facing = Fixed.NormFacing(e.Facing + ((e.Inp & Buttons.Left) != 0 ? -1 : 1));
            e.TurnWait = def.TurnWait;
        }

        if (e.ThrustWait > 0)
            e.ThrustWait--;
        else if ((e.Inp & Buttons.Thrust) != 0)
        {
            // FGrav is cleared on each thrust step; ApplyGravity sets it again if the ship is
            // still inside a well.
            var (atMax, beyond) = Mechanics.InertialThrust(e, def);
            e.FAtMax = atMax;
            e.FBeyond = beyond;
            e.FGrav = false;
            e.ThrustWait = def.ThrustWait;
            e.Thrusting = true;
            if (!e.Cloaked)
            {
                // Half a circle on from the facing puts the ion puff behind the hull. W2V scales R to
                // match the 1:32 positions.
                int ang = Fixed.FacingToAngle(e.Facing) + Fixed.HalfCircle;
                int r = Fixed.W2V(e.R);
                Mechanics.Emit(s, new GameEvent { T = Ev.Ion, X = e.X + Fixed.Cosine(ang, r), Y = e.Y + Fixed.Sine(ang, r), P = e.Owner });
            }
        }
    }

    private static void ShipPostprocess(SimState s, Element e)
    {
        // A ship with no crew or no life left is about to enter Death and cannot fire.
        if (e.Crew == 0 || e.Life == 0) return;
        var def = Ships.All[e.Type];
        // The weapon counter is checked before it is decremented, so WeaponWait = 3 gives a shot
        // every 4 frames. The special counter is decremented first, so SpecialWait = 3 gives every
        // 3 frames. Energy is only spent, and the weapon only fires, when DeltaEnergy returns
        // true.
        if (e.WeaponCounter > 0)
            e.WeaponCounter--;
        else if ((e.Inp & Buttons.Weapon) != 0 && Mechanics.DeltaEnergy(e, def, -def.WeaponCost))
        {
            def.Fire(s, e);
            e.WeaponCounter = def.WeaponWait;
        }
        if (e.SpecialCounter > 0) e.SpecialCounter--;
        // The conditions short-circuit in order, so a failing SpecialCond leaves the special's
        // energy cost unspent.
        if (def.Special != null && e.SpecialCounter == 0 && (e.Inp & Buttons.Special) != 0
            && (def.SpecialCond == null || def.SpecialCond(s, e))
            && Mechanics.DeltaEnergy(e, def, -def.SpecialCost))
        {
            def.Special(s, e);
            e.SpecialCounter = def.SpecialWait;
        }
    }

    private static void AsteroidPreprocess(Element e)
    {
        // Rot advances one step every Spin + 1 frames. With Spin = 0 the asteroid turns every
        // frame.
        if (e.Tw > 0) e.Tw--;
        else { e.Rot = Fixed.NormFacing(e.Rot + e.SpinDir); e.Tw = e.Spin; }
    }

    private static void Preprocess(SimState s, Element e)
    {
        if (e.Gone) return;
        // When Life reaches zero, Death runs before any update. A ship only starts exploding on
        // the first call and is not marked gone, so it keeps moving through the rest of the
        // pipeline.
        if (e.Life == 0)
        {
            Death(s, e);
            if (e.Gone) return;
        }

        // Exploding ships skip ShipPreprocess but still drift on their velocity below. Behaviors
        // run only for non-ship, non-asteroid elements that are not App.
        if (e.K == Kind.Ship && !e.Exploding) ShipPreprocess(s, e);
        else if (e.K == Kind.Asteroid) AsteroidPreprocess(e);
        else if (!e.App && e.Beh != Beh.None) Behaviors.Pre(s, e);
        if (e.Gone) return;

        // Nx/Ny hold the predicted end-of-frame position. Sweep treats X→Nx as the motion of this
        // tick, Resolve may pull Nx back to a contact point, and Step commits Nx to X after
        // wrapping.
        e.Nx = e.X + e.Vx;
        e.Ny = e.Y + e.Vy;
        if (e.Fin) e.Life--; // `life--` doesn't stop at zero
    }

    private static void Death(SimState s, Element e)
    {
        // A ship dies in two stages. First it becomes a non-solid explosion lasting
        // ExplosionFrames and emits Boom. When that Life runs out, it is marked gone and its owner
        // moves on to Choose or Out.
        if (e.K == Kind.Ship)
        {
            if (!e.Exploding)
            {
                e.Exploding = true;
                e.Fin = true;
                e.Life = Mechanics.ExplosionFrames;
                e.Solid = false;
                e.Cloaked = false;
                Mechanics.Emit(s, new GameEvent { T = Ev.Boom, X = e.X, Y = e.Y, P = e.Owner, Id = e.Id });
            }
            else
            {
                e.Gone = true;
                ShipDestroyed(s, e);
            }
        }
        else
        {
            e.Gone = true;
            e.Solid = false;
            // A dying asteroid leaves five frames of non-solid rubble at half its velocity
            // (arithmetic shift). When the rubble expires, a new asteroid enters from an edge, so
            // each asteroid destroyed this way is eventually replaced.
            if (e.K == Kind.Asteroid)
            {
                Mechanics.Emit(s, new GameEvent { T = Ev.Rubble, X = e.X, Y = e.Y });
                Mechanics.NewElement(s, new Element
                {
                    K = Kind.Rubble, Solid = false, Fin = true, Life = 5,
                    X = e.X, Y = e.Y, Vx = e.Vx >> 1, Vy = e.Vy >> 1,
                });
            }
            else if (e.K == Kind.Rubble)
                SpawnAsteroid(s);
        }
    }

    #endregion

    #region Collision detection

    private static bool CanCollide(SimState s, Element a, Element b)
    {
        // The pair rules: both elements present and solid; not both already collided this frame;
        // at least one with mass; never two gravity masses. Two Ign elements of the same faction
        // skip each other unless both are ships. Faction means owner when FriendlyFire is on and
        // team otherwise, so with FriendlyFire a teammate's Ign shot can still hit your Ign ship.
        if (!a.Solid || !b.Solid || a.Gone || b.Gone) return false;
        if (a.Coll && b.Coll) return false;
        if (a.Mass == 0 && b.Mass == 0) return false;
        if (a.Ign && b.Ign)
        {
            bool sameFaction = s.Cfg.FriendlyFire ? a.Owner == b.Owner : a.Team == b.Team;
            if (sameFaction && !(a.K == Kind.Ship && b.K == Kind.Ship)) return false;
        }
        if (a.App && a.Fin && a.Life > 1 || b.App && b.Fin && b.Life > 1) return false;
        if (Mechanics.IsGravityMass(a) && Mechanics.IsGravityMass(b)) return false;
        return true;
    }

    /// <summary>
    /// Continuous timing geometry. Element positions are integers in 1:32 fixed point, so the
    /// quadratic discriminant is computed in pixel-coordinate space. Ship hulls (by current
    /// facing) are swept as polygons rather than spheres.
    /// </summary>
    private sealed class SweepGeom
    {
        /// <summary>
        /// Positions are expressed relative to A's start: A begins at the origin and B at D0, and
        /// each moves by its own per-tick motion, all in pixels. A null polygon set means that
        /// element is a circle of radius R.
        /// </summary>
        public required Element A, B;
        public (int X, int Y)[][]? Pa, Pb;
        public double D0x, D0y, Amx, Amy, Bmx, Bmy;
    }

    /// <summary>
    /// One candidate contact: its time within the tick and the two elements, sorted and resolved by
    /// CollisionPass.
    /// </summary>
    private readonly record struct Pair(double T, Element A, Element B);

    /// <summary>
    /// Only non-exploding ships use hull polygons, rotated to their current facing. Every other
    /// element is a circle of radius R.
    /// </summary>
    private static (int X, int Y)[][]? PolysOf(Element e)
        => e.K == Kind.Ship && !e.Exploding ? Hulls.RotatedHitbox(e.Type, e.Facing) : null;

    /// <summary>Even-odd ray test.</summary>
    private static bool PointInPoly(double x, double y, (int X, int Y)[] poly, double ox, double oy)
    {
        // Every vertex is offset by (ox, oy). The strict yi > y != yj > y test skips horizontal
        // edges, so the division never has a zero denominator.
        bool inside = false;
        for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
        {
            double xi = poly[i].X + ox, yi = poly[i].Y + oy;
            double xj = poly[j].X + ox, yj = poly[j].Y + oy;
            if (yi > y != yj > y && x < (xj - xi) * (y - yi) / (yj - yi) + xi)
                inside = !inside;
        }
        return inside;
    }

    private static double SegPointDist2(double px, double py, double ax, double ay, double bx, double by)
    {
        // Projects the point onto the segment and clamps t to [0, 1]. A zero-length segment falls
        // back to the distance from its single endpoint.
        double dx = bx - ax, dy = by - ay;
        double len2 = dx * dx + dy * dy;
        double t = len2 != 0 ? ((px - ax) * dx + (py - ay) * dy) / len2 : 0;
        t = t < 0 ? 0 : t > 1 ? 1 : t;
        double qx = ax + dx * t - px, qy = ay + dy * t - py;
        return qx * qx + qy * qy;
    }

    private static bool SegsCross(double ax, double ay, double bx, double by, double cx, double cy, double dx, double dy)
    {
        // The pairs d1/d2 and d3/d4 are cross products that test whether each segment's endpoints
        // fall on opposite sides of the other segment's line.
        double d1 = (dx - cx) * (ay - cy) - (dy - cy) * (ax - cx);
        double d2 = (dx - cx) * (by - cy) - (dy - cy) * (bx - cx);
        double d3 = (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);
        double d4 = (bx - ax) * (dy - ay) - (by - ay) * (dx - ax);
        return (d1 > 0) != (d2 > 0) && (d3 > 0) != (d4 > 0);
    }

    /// <summary>Circle/polygon overlap: the circle center inside a polygon, or any polygon edge
    /// within r of the center.</summary>
    private static bool CircleHitsPolys(double x, double y, double r, (int X, int Y)[][] polys, double ox, double oy)
    {
        // With r = 0 only containment counts, so the edge-distance loop is skipped.
        double r2 = r * r;
        foreach (var poly in polys)
        {
            if (PointInPoly(x, y, poly, ox, oy)) return true;
            if (r > 0)
                for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
                    if (SegPointDist2(x, y, poly[j].X + ox, poly[j].Y + oy, poly[i].X + ox, poly[i].Y + oy) <= r2)
                        return true;
        }
        return false;
    }

    private static bool PolysHitPolys(
        (int X, int Y)[][] a, double ax, double ay,
        (int X, int Y)[][] b, double bx, double by)
    {
        // The vertex-0 containment tests catch one polygon lying wholly inside the other, where no
        // edges cross. After that, every edge pair is tested, so the cost grows with the product
        // of the edge counts.
        foreach (var pa in a)
        foreach (var pb in b)
        {
            if (PointInPoly(pa[0].X + ax, pa[0].Y + ay, pb, bx, by)) return true;
            if (PointInPoly(pb[0].X + bx, pb[0].Y + by, pa, ax, ay)) return true;
            for (int i = 0, j = pa.Length - 1; i < pa.Length; j = i++)
            {
                double segAx = pa[j].X + ax, segAy = pa[j].Y + ay, segBx = pa[i].X + ax, segBy = pa[i].Y + ay;
                for (int k = 0, l = pb.Length - 1; k < pb.Length; l = k++)
                    if (SegsCross(segAx, segAy, segBx, segBy,
                            pb[l].X + bx, pb[l].Y + by, pb[k].X + bx, pb[k].Y + by))
                        return true;
            }
        }
        return false;
    }

    private static bool ShapesOverlap(SweepGeom g, double t)
    {
        // Places both shapes at time t. A's polygons are offset by A's motion, and B is offset
        // from D0 by its own motion.
        double pax = g.Amx * t, pay = g.Amy * t;
        double pbx = g.D0x + g.Bmx * t, pby = g.D0y + g.Bmy * t;
        if (g.Pa != null && g.Pb != null)
            return PolysHitPolys(g.Pa, pax, pay, g.Pb, pbx, pby);
        if (g.Pa != null)
            return CircleHitsPolys(pbx, pby, g.B.R, g.Pa, pax, pay);
        if (g.Pb != null)
            return CircleHitsPolys(pax, pay, g.A.R, g.Pb, pbx, pby);
        double sdx = pbx - pax, sdy = pby - pay, sr = g.A.R + g.B.R;
        return sdx * sdx + sdy * sdy <= sr * sr;
    }

    /// <summary>Returns time-of-contact in [0,1], or null if shapes do not intersect within this tick.</summary>
    public static double? Sweep(SimState s, Element a, Element b)
    {
        // Fixed-point differences are divided by 32 to get pixels. The bounding circles solve |d0
        // + dm·t|² = r², with starting as the constant term, closing as half the linear term, and
        // movement as the quadratic term.
        int wrapX = s.W * Fixed.VelocityScale, wrapY = s.H * Fixed.VelocityScale;
        double d0x = Fixed.WrapDelta(b.X - a.X, wrapX) / 32.0;
        double d0y = Fixed.WrapDelta(b.Y - a.Y, wrapY) / 32.0;
        double amx = (a.Nx - a.X) / 32.0, amy = (a.Ny - a.Y) / 32.0;
        double bmx = (b.Nx - b.X) / 32.0, bmy = (b.Ny - b.Y) / 32.0;
        double dmx = bmx - amx, dmy = bmy - amy;
        double r = a.R + b.R;

        double starting = d0x * d0x + d0y * d0y - r * r;
        double closing = d0x * dmx + d0y * dmy;
        double movement = dmx * dmx + dmy * dmy;
        // atStart holds only when neither element is a weapon (Fin), that is, for two plain
        // bodies.
        bool atStart = !a.Fin && !b.Fin;

        double sweepT, end = 1;
        // Already overlapping: contact is at t = 0 and end is the exit time. Otherwise, for d0 =
        // (10, 0), r = 4 and dm = (-12, 0): starting = 84, closing = -120, movement = 144, the
        // root of the discriminant is 48, sweepT = (120 - 48)/144 = 0.5, and end = min(1, 168/144)
        // = 1.
        if (starting <= 0)
        {
            sweepT = 0;
            if (movement > 0) end = Math.Min(1, (-closing + Math.Sqrt(Math.Max(0, closing * closing - movement * starting))) / movement);
        }
        else
        {
            // Circles that are separating, or that have no relative motion, cannot meet this tick.
            if (closing >= 0 || movement == 0) return null;
            double t = closing * closing - movement * starting;
            if (t < 0) return null;
            sweepT = (-closing - Math.Sqrt(t)) / movement;
            if (sweepT < 0 || sweepT > 1) return null;
            end = Math.Min(1, (-closing + Math.Sqrt(t)) / movement);
        }

        var pa = PolysOf(a);
        var pb = PolysOf(b);
        // Two circular bodies already overlapping and moving apart are not reported, so they can
        // separate instead of colliding again every frame.
        if (pa == null && pb == null)
            return sweepT == 0 && atStart && closing > 0 ? null : sweepT;

        var g = new SweepGeom { A = a, B = b, Pa = pa, Pb = pb, D0x = d0x, D0y = d0y, Amx = amx, Amy = amy, Bmx = bmx, Bmy = bmy };
        if (ShapesOverlap(g, sweepT))
        {
            if (sweepT > 0) return sweepT;
            // contact at t=0, but may be a stale start-of-frame overlap persisting since a
            // rejected resolution. Only re-collide if the shapes actually moved apart.
            if (atStart)
            {
                if (closing > 0) return null;
                // Each ship that turned this frame is briefly set back to its previous facing. If
                // the shapes did not overlap then, the contact came from turning and is not
                // reported. Facing and the polygon sets are restored before the next element is
                // tested.
                foreach (var m in new[] { a, b })
                {
                    if (m.K != Kind.Ship || m.PFacing < 0 || m.PFacing == m.Facing) continue;
                    int orig = m.Facing;
                    m.Facing = m.PFacing;
                    g.Pa = PolysOf(a); g.Pb = PolysOf(b);
                    bool was = ShapesOverlap(g, 0);
                    m.Facing = orig;
                    g.Pa = pa; g.Pb = pb;
                    if (!was) return null;
                }
            }
            return 0;
        }

        // Shapes do not overlap at sweepT; take the first time overlap begins within the sweepable
        // range [sweepT, end]. Scan the interval, then refine by binary search.
        const int steps = 96;
        // The sample count is the relative motion in pixels times the remaining interval divided
        // by SampleStep, clamped to 1..96. At 12 px over the full interval that is 3 samples, at t
        // = 1/3, 2/3 and 1.
        int n = (int)Math.Min(steps, Math.Max(1, Math.Ceiling(Math.Sqrt(movement) * (end - sweepT) / SampleStep)));
        double lo = sweepT;
        for (int i = 1; i <= n; i++)
        {
            double t = sweepT + (end - sweepT) * i / n;
            if (ShapesOverlap(g, t))
            {
                double hi = t;
                // Eight halvings shrink the bracket between the last non-overlapping time (lo) and
                // the first overlapping sample (hi) to 1/256 of a sample interval. The overlapping
                // end, hi, is returned.
                for (int step = 0; step < 8; step++)
                {
                    double mid = (lo + hi) / 2;
                    if (ShapesOverlap(g, mid)) hi = mid; else lo = mid;
                }
                return hi;
            }
            lo = t;
        }
        // The bounding circles meet, but the hulls never overlap within [sweepT, end].
        return null;
    }

    private static (int X, int Y) ContactPoint(Element e, double t)
        => (e.X + (int)Math.Truncate((e.Nx - e.X) * t), e.Y + (int)Math.Truncate((e.Ny - e.Y) * t));

    private static void Resolve(SimState s, Element a, Element b, double t)
    {
        // Resolutions run in sorted order, so an earlier one in the same list may already have
        // removed or disabled either element.
        if (!a.Solid || !b.Solid || a.Gone || b.Gone) return;
        var ca = ContactPoint(a, t);
        var cb = ContactPoint(b, t);

        if (!a.Fin && !b.Fin)
        {
            // Each body takes part in at most one body-body collision per frame. Coll stays set
            // until Step's final pass.
            if (a.Coll || b.Coll) return;
            // Both bodies are pulled back to their contact positions before the impulse, and
            // CollideBodies computes the impact angle from these adjusted Nx values.
            a.Nx = ca.X; a.Ny = ca.Y;
            b.Nx = cb.X; b.Ny = cb.Y;
            a.Coll = true; b.Coll = true;
            BodyHitsBody(s, a, b);
            BodyHitsBody(s, b, a);
            CollideBodies(s, a, b);
            if (a.K == Kind.Ship || b.K == Kind.Ship)
                Mechanics.Emit(s, new GameEvent { T = Ev.Bump, X = ca.X, Y = ca.Y });
        }
        else
        {
            // weapon vs body: a ship is always taken first
            if (b.K == Kind.Ship) { (a, b) = (b, a); (ca, cb) = (cb, ca); }
            // Each side that is a weapon applies its hit to the other, so two weapons that meet
            // hit each other.
            if (a.Fin) WeaponHit(s, a, b, ca);
            if (b.Fin) WeaponHit(s, b, a, cb);
        }
    }

    #endregion

    #region Element resolution (scalar kinematics)

    private struct AccelCtx
    {
        /// <summary>
        /// The shared impulse numerator and both masses, so the two ApplyAcceleration calls split
        /// the same impulse.
        /// </summary>
        public long scalar;
        public int m0, m1;
    }

    private static void BodyHitsBody(SimState s, Element e, Element other)
    {
        if (Mechanics.IsGravityMass(other) && !Mechanics.IsGravityMass(e))
        {
            // Touching a gravity mass costs a quarter of crew for a ship, or of Hp otherwise, with
            // a minimum of 1: crew 18 loses 4, crew 3 loses 1. Ships credit LastHitBy; other
            // elements credit -1.
            int dmg = (e.K == Kind.Ship ? e.Crew : e.Hp) >> 2;
            if (dmg == 0) dmg = 1;
            Mechanics.DoDamage(s, e, dmg, e.K == Kind.Ship ? e.LastHitBy : -1);
            Mechanics.Sound(s, "thud", e);
        }
    }

    private static void WeaponHit(SimState s, Element w, Element hit, (int X, int Y) pt)
    {
        // A weapon that has already collided is spent. Behaviors.Touch returning true means the
        // behaviour took over the contact entirely.
        if (w.Coll) return;
        if (Behaviors.Touch(s, w, hit)) return;
        int dmg = w.Dmg;
        // A weapon target takes damage, and so does a non-weapon whose Life is exactly 1. The
        // weapon is marked spent (Coll) only if the target survives the damage.
        if (dmg > 0 && (hit.Fin || hit.Life == 1))
        {
            Mechanics.DoDamage(s, hit, dmg, w.Owner);
            Behaviors.Hit(s, w, hit);
            bool alive = hit.K == Kind.Ship ? hit.Crew > 0 : hit.Hp > 0;
            if (alive) w.Coll = true;
            if (hit.K == Kind.Ship)
                Mechanics.Emit(s, new GameEvent { T = Ev.Hit, X = pt.X, Y = pt.Y, Dmg = dmg, P = hit.Owner });
        }
        // Otherwise the weapon is used up. A laser is not marked gone, but with Life 0 and Solid
        // off, the next Preprocess sends it to Death. Every other weapon is removed now. Either
        // way its end point is clamped to the contact.
        if (hit.Fin && (hit.Coll || w.Hp > hit.Dmg)) return; // survives a spent or weaker weapon
        if (w.K != Kind.Laser) w.Gone = true;
        w.Hp = 0; w.Life = 0; w.Coll = true; w.Solid = false;
        w.Nx = pt.X; w.Ny = pt.Y;
        int bx = pt.X, by = pt.Y;
        if (w.Blast > 0)
        {
            // The blast effect is pushed Blast pixels along the weapon's angle, and its Size is 2
            // when the damage is 4 or more.
            bx += Fixed.Cosine(w.Ang, Fixed.W2V(Fixed.Px(w.Blast)));
            by += Fixed.Sine(w.Ang, Fixed.W2V(Fixed.Px(w.Blast)));
        }
        Mechanics.Emit(s, new GameEvent { T = Ev.Blast, X = bx, Y = by, Size = dmg >= 4 ? 2 : 1, C = w.Look });
    }

    private static void ApplyAcceleration(Element e, int m, int impact, in AccelCtx c)
    {
        // Gravity masses are never moved by collisions.
        if (Mechanics.IsGravityMass(e)) return;
        if (e.K == Kind.Ship)
        {
            e.FAtMax = false;
            e.FBeyond = false;
            // Unless Defy is set, a bump adds one turn-wait frame (up to CollisionTurnWait) and
            // adds CollisionThrustWait to a thrust wait that is below it.
            if (!e.Defy)
            {
                if (e.TurnWait < Mechanics.CollisionTurnWait) e.TurnWait++;
                if (e.ThrustWait < Mechanics.CollisionThrustWait) e.ThrustWait += Mechanics.CollisionThrustWait;
            }
        }
        // This works out to the elastic share m_other/(m0 + m1) of the impulse. If the impulse
        // term is 20 and the masses are 3 and 9, scalar = 540, the first element gets 540/(3·12) =
        // 15 and the second gets 540/(9·12) = 5.
        int accel = (int)(c.scalar / ((long)m * (c.m0 + c.m1)));
        Mechanics.DeltaVelocity(e, Fixed.Cosine(impact, accel), Fixed.Sine(impact, accel));
        // If the result is under 4 px per frame in |Vx| + |Vy|, the velocity is replaced by just
        // under 4 px along the impact angle, so slow bodies still separate.
        if (((Math.Abs(e.Vx) + Math.Abs(e.Vy)) >> Fixed.VelocityShift) < 4)
            // ensure impact direction for near-zero-velocity contacts
            Mechanics.SetVelocityComponents(e, Fixed.Cosine(impact, Fixed.W2V(4) - 1), Fixed.Sine(impact, Fixed.W2V(4) - 1));
    }

    private static void CollideBodies(SimState s, Element a, Element b)
    {
        int wrapX = s.W * Fixed.VelocityScale, wrapY = s.H * Fixed.VelocityScale;
        // impact points from b toward a, using the post-contact positions, and dsAngle is its
        // opposite for b. impactVel is the direction of the relative velocity measured from
        // impact.
        int impact = Fixed.Arctan(Fixed.WrapDelta(a.Nx - b.Nx, wrapX), Fixed.WrapDelta(a.Ny - b.Ny, wrapY));
        int dsAngle = Fixed.NormAngle(impact + Fixed.HalfCircle);
        int sAngle = a.Ang, rAngle = b.Ang;
        int relVx = a.Vx - b.Vx, relVy = a.Vy - b.Vy;
        int velAngle = Fixed.Arctan(relVx, relVy);
        int velMag = Fixed.Isqrt((long)relVx * relVx + (long)relVy * relVy);
        int impactVel = Fixed.NormAngle(velAngle - impact);
        // If the relative velocity lies within a quarter circle of the impact direction, the push
        // directions come from each element's own Ang, reversed, and impactVel is set to a half
        // circle.
        if (impactVel <= Fixed.Quadrant || impactVel >= Fixed.FullCircle - Fixed.Quadrant)
        {
            impactVel = Fixed.HalfCircle; // treat as head-on collision
            impact = sAngle + Fixed.HalfCircle;
            dsAngle = rAngle + Fixed.HalfCircle;
        }
        // Neither body moved this frame. Both are marked Defy, which also exempts ships from
        // collision waits. If both were already Defy, kept from a previous frame because they
        // collided then too, their velocities are zeroed and each is pushed 24 angle units off its
        // reversed Ang.
        if (a.Nx == a.X && a.Ny == a.Y && b.Nx == b.X && b.Ny == b.Y)
        {
            // both elements remained in place: head-on collision that failed to move either.
            // Assume the inertia of an element pushed towards its direction plus an easy kick.
            if (a.Defy && b.Defy)
            {
                impact = sAngle + 24;
                dsAngle = rAngle + 24;
                Mechanics.ZeroVelocity(a);
                Mechanics.ZeroVelocity(b);
            }
            a.Defy = true;
            b.Defy = true;
        }
        var ctx = new AccelCtx { m0 = a.Mass, m1 = b.Mass };
        // The impulse numerator: the impactVel component of twice the relative speed, times both
        // masses.
        ctx.scalar = (long)Fixed.Sine(impactVel, velMag << 1) * (ctx.m0 * ctx.m1);
        ApplyAcceleration(a, ctx.m0, impact, in ctx);
        ApplyAcceleration(b, ctx.m1, dsAngle, in ctx);
    }

    #endregion

    #region Gravity well

    private static void ApplyGravity(SimState s, Element planet)
    {
        int wrapX = s.W * Fixed.VelocityScale, wrapY = s.H * Fixed.VelocityScale;
        // Shifting by 7 turns the 1:32 deltas into 4-pixel units, so the well reaches 255 units,
        // about 1020 px. The per-axis test runs first, so the squares below cannot overflow an
        // int.
        const int maxDiag2 = 255 * 255;
        foreach (var e in s.Elements)
        {
            if (e == planet || e.Gone || !e.Solid || Mechanics.IsGravityMass(e)) continue;
            int dx32 = Fixed.WrapDelta(planet.Nx - e.Nx, wrapX), dy32 = Fixed.WrapDelta(planet.Ny - e.Ny, wrapY);
            int dxp = Math.Abs(dx32) >> 7, dyp = Math.Abs(dy32) >> 7;
            if (dxp > 255 || dyp > 255 || dxp * dxp + dyp * dyp > maxDiag2)
                continue;
            // Every element inside the well gets the same fixed GravityAccel toward the planet,
            // whatever its distance. The change applies to velocity, so it affects next frame's
            // motion.
            int impact = Fixed.Arctan(dx32, dy32);
            Mechanics.DeltaVelocity(e, Fixed.Cosine(impact, Mechanics.GravityAccel), Fixed.Sine(impact, Mechanics.GravityAccel));
            if (e.K == Kind.Ship)
            {
                e.FAtMax = false;
                e.FGrav = true;
            }
        }
    }

    #endregion

    #region Frame pipeline

    private static void CollisionPass(SimState s, List<Element> subjects, List<Element> all, bool sameList)
    {
        // All Sweep times are computed before anything is resolved, then applied in order. Resolve
        // rechecks each pair because earlier resolutions change the elements.
        var pending = new List<Pair>();
        var subjSet = sameList ? null : new HashSet<Element>(subjects);
        for (int i = 0; i < subjects.Count; i++)
        {
            var a = subjects[i];
            if (!a.Solid || a.Gone) continue;
            // In a single list each unordered pair is visited once, with j > i. When fresh
            // elements are checked against all elements, pairs of two fresh elements are kept only
            // for the lower Id first.
            int start = sameList ? i + 1 : 0;
            for (int j = start; j < all.Count; j++)
            {
                var b = all[j];
                if (ReferenceEquals(a, b)) continue;
                if (subjSet != null && subjSet.Contains(b) && b.Id < a.Id) continue; // visit each unordered pair of new elements once
                if (!CanCollide(s, a, b)) continue;
                if (Sweep(s, a, b) is double t) pending.Add(new Pair(t, a, b));
            }
        }
        // resolve in time order; secondary sort by (A.Id, B.Id) makes this independent of
        // insertion/iteration order
        pending.Sort((p, q) =>
        {
            // Ties in time fall back to the A and B Ids, so resolution order does not depend on
            // list order.
            int c = p.T.CompareTo(q.T);
            if (c != 0) return c;
            c = p.A.Id.CompareTo(q.A.Id);
            return c != 0 ? c : p.B.Id.CompareTo(q.B.Id);
        });
        foreach (var (t, a, b) in pending)
            Resolve(s, a, b, t);
    }

    /// <summary>Advances one frame. Returns the events the renderer must animate this frame.</summary>
    public static List<GameEvent> Step(SimState s, IReadOnlyList<FrameInput> inputs)
    {
        // Frame increments before anything else. Events gets a new list for this frame, filled by
        // Emit and returned at the end.
        s.Frame++;
        s.Events = new List<GameEvent>();
        UpdatePlayers(s, inputs);
        // Ships that arrived in UpdatePlayers join Elements here, before Preprocess, so they move
        // and collide in the same frame.
        FlushSpawned(s);

        var elements = s.Elements;
        foreach (var e in elements) Preprocess(s, e);
        CollisionPass(s, elements, elements, sameList: true);
        // Fire and gravity run after the main collision pass. Projectiles they spawn go to Spawned
        // and are collided in the loop below.
        foreach (var e in elements)
        {
            if (e.Gone) continue;
            if (e.K == Kind.Ship && !e.Exploding) ShipPostprocess(s, e);
            else if (e.K == Kind.Planet) ApplyGravity(s, e);
        }

        // Collision resolution may create new objects; pull those in and collide them, too:
        // process everything that touches this tick, not just the first contact per element.
        while (s.Spawned.Count > 0)
        {
            // Spawned is swapped for a new list, so anything created while these elements are
            // resolved is picked up on the next iteration. The loop ends once a pass creates
            // nothing.
            var fresh = s.Spawned;
            s.Spawned = new List<Element>();
            foreach (var e in fresh)
            {
                e.Nx = e.X;
                e.Ny = e.Y;
                Preprocess(s, e);
                elements.Add(e);
            }
            CollisionPass(s, fresh, elements, sameList: false);
        }

        // postprocess: wrap positions, clear sentinels, remove the dead
        int wrapX = s.W * Fixed.VelocityScale, wrapY = s.H * Fixed.VelocityScale;
        // An in-place, order-preserving compaction: surviving elements are written back at mark,
        // and the tail is removed. Hash depends on this order.
        int mark = 0;
        for (int read = 0; read < elements.Count; read++)
        {
            var e = elements[read];
            if (e.Gone)
            {
                continue;
            }
            if (e.K == Kind.Laser)
            {
                // Lasers keep this frame's start position, before wrapping, for the renderer.
                e.Sx = e.X; e.Sy = e.Y; e.HasStart = true; // transient for rendering
            }
            e.X = Fixed.Wrap(e.Nx, wrapX);
            e.Y = Fixed.Wrap(e.Ny, wrapY);
            e.Nx = e.X;
            e.Ny = e.Y;
            // Defy survives only while an element keeps colliding every frame. That is how
            // CollideBodies sees two bodies stuck for a second frame.
            if (!e.Coll) e.Defy = false;
            e.Coll = false;
            e.App = false;
            elements[mark++] = e;
        }
        elements.RemoveRange(mark, elements.Count - mark);

        CheckGameOver(s);
        return s.Events;
    }

    private static void CheckGameOver(SimState s)
    {
        if (s.Over) return;
        // Survivors are the distinct teams of players not Out; players still choosing or warping
        // count.
        var survivors = s.Players.Where(p => p.Status != PlayerStatus.Out).Select(p => p.Team).Distinct().ToList();
        if (s.OverTimer < 0)
        {
            // With several starting teams the match ends at one team or fewer, and with a single
            // team it ends when none remain. Once armed, the countdown is never cancelled.
            if (s.TeamsAtStart > 1 ? survivors.Count <= 1 : survivors.Count == 0)
                s.OverTimer = GameOverDelay;
        }
        else if (--s.OverTimer <= 0)
        {
            s.Over = true;
            // The winner is read after the delay, so a team eliminated during the countdown can
            // still turn the result into a draw (-1).
            s.Winner = survivors.Count == 1 ? survivors[0] : -1;
            Mechanics.Emit(s, new GameEvent { T = Ev.Over, Winner = s.Winner });
        }
    }

    #endregion

    #region State hash & queries

    /// <summary>FNV-1a over quantized state, for desync detection.</summary>
    public static uint Hash(SimState s)
    {
        // The standard 32-bit FNV offset basis and prime. Mix feeds each int as four bytes, lowest
        // first.
        uint h = 2166136261u;
        void Mix(int v)
        {
            uint u = unchecked((uint)v);
            for (int i = 0; i < 4; i++) { h = (h ^ ((u >> (8 * i)) & 0xff)) * 16777619u; }
        }
        Mix(s.Frame); Mix(s.Seed); Mix(s.NextId);
        // Element order, Ids, positions and velocities all change the hash, so two peers match
        // only if every element was processed identically.
        foreach (var e in s.Elements)
        {
            Mix(e.Id); Mix(e.X); Mix(e.Y); Mix(e.Vx); Mix(e.Vy); Mix(e.Life); Mix(e.Hp);
            if (e.K == Kind.Ship) { Mix(e.Crew); Mix(e.Energy); Mix(e.Facing); }
        }
        foreach (var p in s.Players) { Mix(p.Kills); Mix(p.Timer); Mix(p.ShipId); }
        return h;
    }

    /// <summary>The ship element owned by a player, if any.</summary>
    public static Element? ShipOf(SimState s, int player)
    {
        // ShipId 0 means no ship. A ship that is still exploding is returned, because
        // ShipDestroyed clears ShipId only when the explosion ends.
        if (player < 0 || player >= s.Players.Count) return null;
        int id = s.Players[player].ShipId;
        if (id == 0) return null;
        foreach (var e in s.Elements)
            if (e.Id == id) return e;
        return null;
    }

    #endregion
}
