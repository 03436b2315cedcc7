/*
 * Defines the eight playable hulls as ShipDef instances. Their stats feed the Mechanics thrust and
 * energy helpers, and their lambdas spawn bolts, shells, lasers, drones, pods and mines or change
 * the ship through Mechanics. SpecialCond lambdas return a bool before a special; Wraith's also
 * turns the cloak off. Pre lambdas hold per-ship upkeep such as cloak drain and shield countdown.
 * All and Ids are initialized after the ship fields, and static fields initialize in textual
 * order, so every definition exists when Build reads them.
 */
using System.Collections.Generic;
using System.Linq;

namespace Lanretia.Core.Sim;

/// <summary>
/// The hulls. Stats, actions and rough AI profiles.
/// </summary>
public static class Ships
{
    // ------------------------------------------------------------- Kestrel

    public static readonly ShipDef Kestrel = new()
    {
        Id = "kestrel", Name = "Kestrel", Cls = "Interceptor", Cost = 13,
        Blurb = "Nimble dogfighter. Twin autocannons shred at close range; the afterburner kicks it past its own top speed until you turn.",
        WeaponName = "Twin Autocannon", SpecialName = "Afterburner",
        MaxCrew = 12, MaxEnergy = 16, EnergyRegen = 1, EnergyWait = 5,
        MaxThrust = 40, ThrustInc = 8, ThrustWait = 1, TurnWait = 1,
        WeaponCost = 2, WeaponWait = 3, SpecialCost = 6, SpecialWait = 14,
        Mass = 3,
        Fire = (s, ship) =>
        {
            // Two bolts, 12 units ahead, offset 5 units to either side of the nose line.
            foreach (int lat in new[] { -5, 5 })
            {
                Mechanics.SpawnMissile(s, ship, new MissileSpec
                {
                    Offset = 12, Lateral = lat, Speed = 72, Life = 11, Damage = 1, Radius = 2, Look = Look.Bolt,
                });
            }
            Mechanics.Sound(s, "bolt", ship);
        },
        Special = (s, ship) =>
        {
            // 84 is more than twice MaxThrust 40. Setting FAtMax and FBeyond with FGrav false
            // makes InertialThrust return early while Ang still matches the facing, so the speed
            // holds until the ship turns.
            Mechanics.SetVelocityVector(ship, 84, ship.Facing);
            ship.FAtMax = true; ship.FBeyond = true; ship.FGrav = false;
            Mechanics.Emit(s, new GameEvent { T = Ev.Burn, Id = ship.Id, X = ship.Nx, Y = ship.Ny, F = ship.Facing });
        },
        Ai = new AiProfile
        {
            Range = Fixed.Px(190), ProjSpeed = 72,
            Special = c => c.Dist > Fixed.Px(700) && c.AimErr <= 1 && c.Ship.Energy >= 12
                        || c.ThreatDist < Fixed.Px(70),
        },
    };

    // ------------------------------------------------------------ Bulwark

    public static readonly ShipDef Bulwark = new()
    {
        Id = "bulwark", Name = "Bulwark", Cls = "Battleship", Cost = 25,
        Blurb = "Slow, huge and hard to kill. Siege shells hit like a truck and swat down missiles; the flak ring clears anything that gets close.",
        WeaponName = "Siege Cannon", SpecialName = "Flak Ring",
        MaxCrew = 36, MaxEnergy = 30, EnergyRegen = 1, EnergyWait = 3,
        MaxThrust = 20, ThrustInc = 3, ThrustWait = 5, TurnWait = 3,
        WeaponCost = 10, WeaponWait = 14, SpecialCost = 8, SpecialWait = 18,
        Mass = 9,
        Fire = (s, ship) =>
        {
            // One slow shell with Hp 4 and Blast 4, spawned 26 units ahead, beyond the hull's
            // 23-unit hit radius.
            Mechanics.SpawnMissile(s, ship, new MissileSpec
            {
                Offset = 26, Speed = 56, Life = 36, Damage = 6, Hp = 4, Radius = 5, Look = Look.Shell, Blast = 4,
            });
            Mechanics.Sound(s, "cannon", ship);
        },
        Special = (s, ship) =>
        {
            // Sixteen shots, one per facing. Adding 2 puts each shot halfway between two facings,
            // so facing 0 fires at angle 2.
            for (int n = 0; n < 16; n++)
            {
                Mechanics.SpawnMissile(s, ship, new MissileSpec
                {
                    Angle = Fixed.FacingToAngle(n) + 2, Offset = 22, Speed = 64, Life = 6, Damage = 1, Radius = 2, Look = Look.Flak,
                });
            }
            Mechanics.Sound(s, "flak", ship);
        },
        Ai = new AiProfile
        {
            Range = Fixed.Px(480), ProjSpeed = 56,
            Special = c => c.Dist < Fixed.Px(110) || c.ThreatDist < Fixed.Px(90),
        },
    };

    // ------------------------------------------------------------ Wraith

    public static readonly ShipDef Wraith = new()
    {
        Id = "wraith", Name = "Wraith", Cls = "Stealth Raider", Cost = 16,
        Blurb = "Cloaks completely, drains battery while hidden, and uncloaks the moment it fires. Its scattergun is brutal point-blank.",
        WeaponName = "Scattergun", SpecialName = "Phase Cloak",
        MaxCrew = 14, MaxEnergy = 20, EnergyRegen = 1, EnergyWait = 5,
        MaxThrust = 30, ThrustInc = 5, ThrustWait = 2, TurnWait = 1,
        WeaponCost = 3, WeaponWait = 7, SpecialCost = 2, SpecialWait = 8,
        Mass = 4,
        Fire = (s, ship) =>
        {
            // Firing drops the cloak before the pellets spawn.
            if (ship.Cloaked) SetCloak(s, ship, false);
            int face = FaceAngle(ship);
            // Offsets are raw angle steps (64 per circle), so the spread spans 6 steps, with gaps
            // of 2, 1, 1, 2 that are denser at the centre.
            foreach (int off in new[] { -3, -1, 0, 1, 3 })
            {
                Mechanics.SpawnMissile(s, ship, new MissileSpec
                {
                    Angle = face + off, Offset = 14, Speed = 64, Life = 9, Damage = 1, Radius = 2, Look = Look.Pellet,
                });
            }
            Mechanics.Sound(s, "scatter", ship);
        },
        SpecialCond = (s, ship) =>
        {
            // Acts as a toggle. Uncloaked returns true so Special can cloak; cloaked turns the
            // cloak off here, restarts SpecialCounter at SpecialWait and returns false.
            if (!ship.Cloaked) return true;          // activating
            SetCloak(s, ship, false);                // deactivating
            ship.SpecialCounter = Wraith.SpecialWait;
            return false;
        },
        Special = (s, ship) => { SetCloak(s, ship, true); ship.CloakDrain = 8; },
        Pre = (s, ship) =>
        {
            // While cloaked, EnergyCounter is held every call and one energy goes every 8 calls.
            // Fourteen energy lasts 112 calls before the cloak drops at 0.
            if (!ship.Cloaked) return;
            ship.EnergyCounter = Wraith.EnergyWait;  // cloak suppresses recharge
            if (--ship.CloakDrain <= 0)
            {
                ship.CloakDrain = 8;
                if (ship.Energy > 0) ship.Energy--;
                if (ship.Energy == 0) SetCloak(s, ship, false);
            }
        },
        Ai = new AiProfile
        {
            Range = Fixed.Px(120), ProjSpeed = 64,
            Special = c => !c.Ship.Cloaked && c.Dist > Fixed.Px(450) && c.Ship.Energy >= 14,
        },
    };

    // ------------------------------------------------------------ Harrier

    public static readonly ShipDef Harrier = new()
    {
        Id = "harrier", Name = "Harrier", Cls = "Carrier", Cost = 22,
        Blurb = "Fires seeking missiles and launches up to two escort drones that harass the nearest enemy with lasers.",
        WeaponName = "Seeker Missiles", SpecialName = "Escort Drone",
        MaxCrew = 22, MaxEnergy = 24, EnergyRegen = 1, EnergyWait = 4,
        MaxThrust = 24, ThrustInc = 4, ThrustWait = 3, TurnWait = 2,
        WeaponCost = 6, WeaponWait = 12, SpecialCost = 9, SpecialWait = 30,
        Mass = 6,
        Fire = (s, ship) =>
        {
            // The homing tuning fields are not part of MissileSpec, so they are set on the
            // returned element.
            var m = Mechanics.SpawnMissile(s, ship, new MissileSpec
            {
                Offset = 20, Speed = 32, Life = 54, Damage = 2, Radius = 3, Look = Look.Missile, Beh = Beh.Homing,
            });
            m.TrackWait = 3; m.Tw = 2; m.Spd0 = 28; m.SpdAcc = 2; m.SpdMax = 52;
            Mechanics.Sound(s, "missile", ship);
        },
        SpecialCond = (s, ship) => OwnedCount(s, ship, Beh.Drone) < 2,
        Special = (s, ship) =>
        {
            // Launched backward (heading plus HalfCircle) with Damage 0. Mass is then set to 1
            // because SpawnMissile copies Damage into Mass.
            var d = Mechanics.SpawnMissile(s, ship, new MissileSpec
            {
                Angle = FaceAngle(ship) + Fixed.HalfCircle, Offset = 18, Speed = 24, Life = 216,
                Damage = 0, Hp = 2, Radius = 4, Look = Look.Drone, Beh = Beh.Drone,
            });
            // The drone starts facing backward, 8 facings (half a turn) off the ship, matching its
            // launch angle.
            d.Fw = 10; d.Facing = Fixed.NormFacing(ship.Facing + 8); d.Mass = 1;
            Mechanics.Sound(s, "launch", ship);
        },
        Ai = new AiProfile
        {
            Range = Fixed.Px(420), ProjSpeed = 44, Homing = true,
            Special = c => c.Dist < Fixed.Px(800),
        },
    };

    // ------------------------------------------------------------- Mantis

    public static readonly ShipDef Mantis = new()
    {
        Id = "mantis", Name = "Mantis", Cls = "Boarder", Cost = 15,
        Blurb = "Knife-fighter with an arc blade that hits instantly. Leech pods chase targets down and steal their crew for your own.",
        WeaponName = "Arc Blade", SpecialName = "Leech Pod",
        MaxCrew = 16, MaxEnergy = 18, EnergyRegen = 1, EnergyWait = 6,
        MaxThrust = 34, ThrustInc = 7, ThrustWait = 1, TurnWait = 1,
        WeaponCost = 3, WeaponWait = 4, SpecialCost = 10, SpecialWait = 20,
        Mass = 5,
        Fire = (s, ship) =>
        {
            // A one-tick laser 96 units long, starting 11 ahead and dealing 2.
            Mechanics.SpawnLaser(s, ship, 96, 2, Look.Arc, 11);
            Mechanics.Sound(s, "arc", ship);
        },
        Special = (s, ship) =>
        {
            // A homing pod with constant speed (Spd0 and SpdMax both 40, SpdAcc 0) and Leech 2.
            var p = Mechanics.SpawnMissile(s, ship, new MissileSpec
            {
                Offset = 14, Speed = 40, Life = 72, Damage = 2, Hp = 2, Radius = 4, Look = Look.Pod, Beh = Beh.Homing,
            });
            p.TrackWait = 1; p.Tw = 0; p.Spd0 = 40; p.SpdAcc = 0; p.SpdMax = 40; p.Leech = 2;
            Mechanics.Sound(s, "pod", ship);
        },
        Ai = new AiProfile
        {
            Range = Fixed.Px(104), ProjSpeed = 0,
            Special = c => c.Dist < Fixed.Px(650) && c.Ship.Crew < 16,
        },
    };

    // ------------------------------------------------------------ Tempest

    public static readonly ShipDef Tempest = new()
    {
        Id = "tempest", Name = "Tempest", Cls = "Field Cruiser", Cost = 18,
        Blurb = "Long-range ion lance plus a repulsor wave that shoves ships, asteroids and incoming fire away. Great at planet-slamming.",
        WeaponName = "Ion Lance", SpecialName = "Repulsor Wave",
        MaxCrew = 18, MaxEnergy = 24, EnergyRegen = 1, EnergyWait = 4,
        MaxThrust = 26, ThrustInc = 4, ThrustWait = 2, TurnWait = 2,
        WeaponCost = 4, WeaponWait = 7, SpecialCost = 10, SpecialWait = 22,
        Mass = 7,
        Fire = (s, ship) =>
        {
            Mechanics.SpawnMissile(s, ship, new MissileSpec
            {
                Offset = 18, Speed = 100, Life = 13, Damage = 3, Radius = 3, Look = Look.Lance,
            });
            Mechanics.Sound(s, "lance", ship);
        },
        Special = (s, ship) =>
        {
            const int range = 380;
            // r is in position units, and the wrapped deltas below are shifted down by
            // VelocityShift to match.
            int r = Fixed.Px(range);
            foreach (var o in s.Elements)
            {
                // The caster, planets, lasers, removed elements and non-solid elements are not
                // pushed.
                if (o == ship || o.K == Kind.Planet || o.K == Kind.Laser || o.Gone || !o.Solid) continue;
                int dx = Mechanics.WrapDx(s, ship.Nx, o.Nx) >> Fixed.VelocityShift;
                int dy = Mechanics.WrapDy(s, ship.Ny, o.Ny) >> Fixed.VelocityShift;
                int dist = Fixed.Isqrt((long)dx * dx + (long)dy * dy);
                if (dist >= r) continue;
                // The angle of the ship-to-target delta, so the push points away from the Tempest.
                int ang = Fixed.Arctan(dx, dy);
                // The push falls linearly from 60 at the centre to 20 at the edge: at dist 760,
                // half of r = 1520, v = 20 + 760 * 40 / 1520 = 40, which W2V then scales.
                int v = 20 + (r - dist) * 40 / r;
                Mechanics.DeltaVelocity(o, Fixed.Cosine(ang, Fixed.W2V(v)), Fixed.Sine(ang, Fixed.W2V(v)));
                if (o.K == Kind.Ship)
                {
                    // Clearing FAtMax and FBeyond stops InertialThrust's early return, so a pushed
                    // ship recomputes its speed on its next thrust. Turn and thrust waits are
                    // raised to at least 2 and 4.
                    o.FAtMax = false; o.FBeyond = false;
                    if (o.TurnWait < 2) o.TurnWait = 2;
                    if (o.ThrustWait < 4) o.ThrustWait = 4;
                }
                if (o.Beh == Beh.Homing) o.Tw = 6;
            }
            Mechanics.Emit(s, new GameEvent { T = Ev.Wave, X = ship.Nx, Y = ship.Ny, R = r });
        },
        Ai = new AiProfile
        {
            Range = Fixed.Px(330), ProjSpeed = 100,
            Special = c => c.Dist < Fixed.Px(170) || c.ThreatDist < Fixed.Px(110) || c.TargetNearPlanet,
        },
    };

    // ------------------------------------------------------------- Warden

    public static readonly ShipDef Warden = new()
    {
        Id = "warden", Name = "Warden", Cls = "Minelayer", Cost = 20,
        Blurb = "Sows proximity mines behind it (max five) and can raise an aegis shield that shrugs off every hit for half a second.",
        WeaponName = "Proximity Mines", SpecialName = "Aegis Shield",
        MaxCrew = 24, MaxEnergy = 26, EnergyRegen = 1, EnergyWait = 5,
        MaxThrust = 22, ThrustInc = 4, ThrustWait = 3, TurnWait = 2,
        WeaponCost = 4, WeaponWait = 8, SpecialCost = 8, SpecialWait = 20,
        Mass = 7,
        Fire = (s, ship) =>
        {
            const int cap = 5;
            // Counts only live mines in Elements; mines still waiting in Spawned are not included.
            var mines = s.Elements.Where(e => e.Beh == Beh.Mine && e.Owner == ship.Owner && !e.Gone && e.Life > 0).ToList();
            if (mines.Count >= cap)
            {
                // At the cap, the first mine in Elements order is removed with a blast event
                // before the new one is laid.
                var oldest = mines[0];
                oldest.Gone = true; oldest.Solid = false; oldest.Life = 0;
                Mechanics.Emit(s, new GameEvent { T = Ev.Blast, X = oldest.Nx, Y = oldest.Ny, Size = 1, C = Look.Mine });
            }
            // Dropped behind the ship at speed 10 with Damage 0. Arm, Trig, BlastR and BlastDmg
            // are set afterwards because they are not MissileSpec fields.
            var m = Mechanics.SpawnMissile(s, ship, new MissileSpec
            {
                Angle = FaceAngle(ship) + Fixed.HalfCircle, Offset = 20, Speed = 10, Life = 480,
                Damage = 0, Radius = 4, Look = Look.Mine, Beh = Beh.Mine,
            });
            m.Arm = 16; m.Trig = Fixed.Px(40); m.BlastR = Fixed.Px(60); m.BlastDmg = 5;
            Mechanics.Sound(s, "mine", ship);
        },
        Special = (s, ship) =>
        {
            // DoDamage ignores ship damage while Shield is above 0, and Pre lowers it by one per
            // call, so the shield covers 12 calls.
            ship.Shield = 12;
            Mechanics.Sound(s, "shield", ship);
        },
        Pre = (s, ship) =>
        {
            if (ship.Shield > 0) ship.Shield--;
        },
        Ai = new AiProfile
        {
            Range = Fixed.Px(260), ProjSpeed = 0, MinesBehind = true,
            Special = c => c.ThreatDist < Fixed.Px(60) || c.NearPlanet,
        },
    };

    // ------------------------------------------------------------- Wisp

    public static readonly ShipDef Wisp = new()
    {
        Id = "wisp", Name = "Wisp", Cls = "Skirmisher", Cost = 11,
        Blurb = "Tiny, fragile and absurdly agile. A needle laser for chip damage and a short-range blink to escape or reposition.",
        WeaponName = "Needle Laser", SpecialName = "Blink",
        MaxCrew = 8, MaxEnergy = 14, EnergyRegen = 1, EnergyWait = 3,
        MaxThrust = 44, ThrustInc = 11, ThrustWait = 0, TurnWait = 0,
        WeaponCost = 2, WeaponWait = 2, SpecialCost = 7, SpecialWait = 16,
        Mass = 2,
        Fire = (s, ship) =>
        {
            Mechanics.SpawnLaser(s, ship, 110, 1, Look.Needle, 8);
            Mechanics.Sound(s, "needle", ship);
        },
        SpecialCond = (s, ship) =>
        {
            int face = FaceAngle(ship);
            // Both SpecialCond and Special move 350 display units along the facing, converted with
            // W2V(Px(...)) to stored coordinates.
            int nx = ship.Nx + Fixed.Cosine(face, Fixed.W2V(Fixed.Px(350)));
            int ny = ship.Ny + Fixed.Sine(face, Fixed.W2V(Fixed.Px(350)));
            // The blink is refused when the landing point overlaps a solid element.
            return !PointBlocked(s, nx, ny, Fixed.Px(Wisp.Radius), ship);
        },
        Special = (s, ship) =>
        {
            int face = FaceAngle(ship);
            int fx = ship.Nx, fy = ship.Ny;
            ship.Nx += Fixed.Cosine(face, Fixed.W2V(Fixed.Px(350)));
            ship.Ny += Fixed.Sine(face, Fixed.W2V(Fixed.Px(350)));
            // X/Y are set to the new Nx/Ny as well, so both coordinate pairs agree after the jump,
            // and the event carries both endpoints.
            ship.X = ship.Nx; ship.Y = ship.Ny;
            Mechanics.Emit(s, new GameEvent { T = Ev.Blink, X = fx, Y = fy, X1 = ship.Nx, Y1 = ship.Ny, Id = ship.Id });
        },
        Ai = new AiProfile
        {
            Range = Fixed.Px(112), ProjSpeed = 0,
            Special = c => c.ThreatDist < Fixed.Px(70) || (c.Dist > Fixed.Px(900) && c.AimErr == 0),
        },
    };

    // ----------------------------------------------------- registry & info

    private static int FaceAngle(Element ship) => Fixed.FacingToAngle(ship.Facing);

    /// <summary>
    /// Spawned entries count without the Gone and Life checks, so launches not yet moved into
    /// Elements still count toward Harrier's two-drone limit.
    /// </summary>
    private static int OwnedCount(SimState s, Element ship, Beh beh)
    {
        int n = 0;
        foreach (var e in s.Elements)
            if (e.Beh == beh && e.Owner == ship.Owner && !e.Gone && e.Life > 0) n++;
        foreach (var e in s.Spawned)
            if (e.Beh == beh && e.Owner == ship.Owner) n++;
        return n;
    }

    /// <summary>
    /// Skips the given ship, non-solid elements and anything with Fin set, which includes every
    /// missile and laser from Mechanics. Distances are in position units, with a Px(6) margin added
    /// to both radii.
    /// </summary>
    private static bool PointBlocked(SimState s, int x, int y, int r, Element skip)
    {
        foreach (var b in s.Elements)
        {
            if (b == skip || !b.Solid || b.Fin) continue;
            int dx = Mechanics.WrapDx(s, x, b.Nx) >> Fixed.VelocityShift;
            int dy = Mechanics.WrapDy(s, y, b.Ny) >> Fixed.VelocityShift;
            // For wisp, r = Px(9) = 36, so a body with R 76 blocks within 36 + 76 + 24 = 136.
            long rr = b.R + r + Fixed.Px(6);
            if ((long)dx * dx + (long)dy * dy < rr * rr) return true;
        }
        return false;
    }

    private static void SetCloak(SimState s, Element ship, bool on)
    {
        ship.Cloaked = on;
        Mechanics.Emit(s, new GameEvent { T = Ev.Cloak, Id = ship.Id, On = on, X = ship.Nx, Y = ship.Ny });
    }

    private static Dictionary<string, ShipDef> Build()
    {
        ShipDef[] all = { Kestrel, Bulwark, Wraith, Harrier, Mantis, Tempest, Warden, Wisp };
        // Radius is the hull's farthest hit vertex in display units, for example 9 for wisp.
        // ToDictionary throws if two ids repeat.
        foreach (var d in all) d.Radius = Hulls.HitRadius(d.Id);
        return all.ToDictionary(d => d.Id);
    }

    public static readonly IReadOnlyDictionary<string, ShipDef> All = Build();
    /// <summary>
    /// The same eight keys in a fixed order; RandomFleet picks by index into this list.
    /// </summary>
    public static readonly IReadOnlyList<string> Ids = new[] { "kestrel", "bulwark", "wraith", "harrier", "mantis", "tempest", "warden", "wisp" };

    /// <summary>
    /// Unknown ids add 0 rather than throwing.
    /// </summary>
    public static int FleetCost(IEnumerable<string> fleet) =>
        fleet.Sum(id => All.TryGetValue(id, out var d) ? d.Cost : 0);
}
