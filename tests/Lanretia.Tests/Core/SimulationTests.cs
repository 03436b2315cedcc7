/*
 * Checks the simulation rules ship by ship with helpers from Arena. Each test builds a match
 * state, places ships with Put, steps it with held buttons through Run, then reads ship fields,
 * players and returned events. Put and the asserts use whole pixels, while element X and Y are 32
 * times larger, which is why the tests divide positions by 32. Kill deals enough damage to destroy
 * a ship and steps past the explosion. The hash test shows the simulation is deterministic for a
 * seed and inputs, and that Clone gives an independent state.
 */
using Lanretia.Core.Sim;
using Xunit;
using static Lanretia.Tests.Core.Arena;

namespace Lanretia.Tests.Core;

public class SimulationTests
{
    [Fact]
    public void Ships_warp_in_on_the_fifteenth_frame()
    {
        // Match returns the state before any step, with every player still warping in.
        var s = Match(Empty, ["kestrel"], ["wisp"]);
        Assert.All(s.Players, p => Assert.Equal(PlayerStatus.Warp, p.Status));
        // Fourteen steps leave no ship; the fifteenth brings both in with one Arrive event each.
        Run(s, 14);
        Assert.Null(Simulation.ShipOf(s, 0));
        var events = Run(s, 1);
        Assert.Equal("kestrel", Ship(s, 0).Type);
        Assert.Equal(PlayerStatus.Active, s.Players[1].Status);
        Assert.Equal(2, events.Count(e => e.T == Ev.Arrive));
    }

    [Fact]
    public void Turning_steps_the_facing_and_thrust_pushes_along_it()
    {
        var s = Arrived(Empty, ["kestrel"], ["wisp"]);
        // Put returns the ship. Left steps the facing down by one, from 4 to 3.
        var ship = Put(s, 0, 1000, 1000, 4);
        Run(s, 1, Buttons.Left);
        Assert.Equal(3, ship.Facing);
        // Facing 0 points up, so thrust gives negative Vy and no sideways speed.
        Put(s, 0, 1000, 1000, 0);
        var events = Run(s, 3, Buttons.Thrust);
        Assert.True(ship.Vy < 0 && ship.Vx == 0, "facing up, thrust moves up");
        Assert.Contains(events, e => e.T == Ev.Ion);
    }

    [Fact]
    public void Bolts_hit_the_ship_ahead_and_count_as_damage()
    {
        var s = Arrived(Empty, ["kestrel"], ["bulwark"]);
        // The kestrel sits 400 px below the bulwark and faces up, so its bolts reach the bulwark
        // within the 12 frames.
        Put(s, 0, 1000, 1400, 0);
        var target = Put(s, 1, 1000, 1000, 0);
        var events = Run(s, 12, Buttons.Weapon);
        Assert.True(target.Crew < Ships.Bulwark.MaxCrew);
        Assert.Contains(events, e => e.T == Ev.Hit && e.P == 1);
        Assert.Contains(events, e => e.T == Ev.Blast && e.C == Look.Bolt);
        // The shooter's Dmg counts exactly the crew the target lost.
        Assert.Equal(Ships.Bulwark.MaxCrew - target.Crew, s.Players[0].Dmg);
    }

    [Fact]
    public void Kestrel_afterburner_sets_speed_past_its_top()
    {
        var s = Arrived(Empty, ["kestrel"], ["wisp"]);
        var ship = Put(s, 0, 1000, 1000, 0);
        var events = Run(s, 1, Buttons.Special);
        // The afterburner sets Vy to -W2V(84) in one frame instead of adding thrust, and costs one
        // SpecialCost of energy.
        Assert.Equal(-Fixed.W2V(84), ship.Vy);
        Assert.Equal(Ships.Kestrel.MaxEnergy - Ships.Kestrel.SpecialCost, ship.Energy);
        Assert.Contains(events, e => e.T == Ev.Burn);
    }

    [Fact]
    public void Bulwark_flak_ring_fires_sixteen_ways()
    {
        var s = Arrived(Empty, ["bulwark"], ["wisp"]);
        Put(s, 0, 1000, 1000);
        Run(s, 1, Buttons.Special);
        // The flak pieces player 0 owns point in sixteen distinct facings.
        Assert.Equal(16, Owned(s, 0, Look.Flak).Select(e => e.Facing).Distinct().Count());
    }

    [Fact]
    public void Wraith_cloak_drains_energy_and_drops_on_a_second_press_or_on_firing()
    {
        var s = Arrived(Empty, ["wraith"], ["wisp"]);
        var ship = Put(s, 0, 1000, 1000);
        Run(s, 1, Buttons.Special);
        Assert.True(ship.Cloaked);
        int energy = ship.Energy;
        Run(s, 16);
        // Sixteen frames drain two points.
        Assert.Equal(energy - 2, ship.Energy);   // one point every 8 frames, no regeneration
        var events = Run(s, 1, Buttons.Special);
        Assert.False(ship.Cloaked);
        Assert.Equal(energy - 2, ship.Energy);   // turning it off is free
        Assert.Contains(events, e => e.T == Ev.Cloak && !e.On);
        Run(s, 10);
        Run(s, 1, Buttons.Special);
        Assert.True(ship.Cloaked);
        // Firing drops the cloak and launches five pellets.
        Run(s, 1, Buttons.Weapon);
        Assert.False(ship.Cloaked);
        Assert.Equal(5, Owned(s, 0, Look.Pellet).Count());
    }

    [Fact]
    public void Harrier_keeps_at_most_two_drones()
    {
        var s = Arrived(Empty, ["harrier"], ["wisp"]);
        Put(s, 0, 1000, 1000);
        Put(s, 1, 5000, 5000);
        // The opponent is far away at (5000, 5000). After 150 frames of holding special, only two
        // drones remain as projectiles.
        Run(s, 150, Buttons.Special);
        Assert.Equal(2, Owned(s, 0, Look.Drone).Count(e => e.K == Kind.Proj));
    }

    [Fact]
    public void Mantis_leech_pod_returns_crew_to_the_mantis()
    {
        var s = Arrived(Empty, ["mantis"], ["bulwark"]);
        var mantis = Put(s, 0, 1000, 1400, 0);
        Put(s, 1, 1000, 1000);
        // A crew of 5 plus the 2 the pod returns gives 7.
        mantis.Crew = 5;
        var events = Run(s, 1, Buttons.Special);
        events.AddRange(Run(s, 40));
        Assert.Contains(events, e => e.T == Ev.Leech && e.To == mantis.Id && e.N == 2);
        Assert.Equal(7, mantis.Crew);
    }

    [Fact]
    public void Tempest_wave_pushes_nearby_ships_away()
    {
        var s = Arrived(Empty, ["tempest"], ["bulwark"]);
        Put(s, 0, 1000, 1000);
        var other = Put(s, 1, 1200, 1000);
        var events = Run(s, 1, Buttons.Special);
        // The other ship is 200 px to the right, so the push is along +x only. The wave radius is
        // 380 px.
        Assert.True(other.Vx > 0 && other.Vy == 0);
        Assert.Contains(events, e => e.T == Ev.Wave && e.R == Fixed.Px(380));
    }

    [Fact]
    public void Warden_keeps_five_mines_and_its_shield_blocks_damage()
    {
        var s = Arrived(Empty, ["warden"], ["kestrel"]);
        var warden = Put(s, 0, 1000, 1000);
        Put(s, 1, 6000, 6000);
        // A hundred frames of holding the weapon leave five mines.
        Run(s, 100, Buttons.Weapon);
        Assert.Equal(5, Owned(s, 0, Look.Mine).Count());

        // The energy is refilled so the shield can be raised.
        warden.Energy = Ships.Warden.MaxEnergy;
        Run(s, 1, Buttons.Special);
        Assert.True(warden.Shield > 0);
        int crew = warden.Crew;
        Mechanics.DoDamage(s, warden, 5, 1);
        Assert.Equal(crew, warden.Crew);
        // After 12 frames the shield has lapsed, and the same 5 damage costs 5 crew.
        Run(s, 12);
        Mechanics.DoDamage(s, warden, 5, 1);
        Assert.Equal(crew - 5, warden.Crew);
    }

    [Fact]
    public void Wisp_blinks_ahead_unless_the_point_is_taken()
    {
        var s = Arrived(Empty, ["wisp"], ["bulwark"]);
        var wisp = Put(s, 0, 3000, 3000, 0);
        // The bulwark sits 1400 px straight ahead, on the blink point, so there is no blink and no
        // energy is spent.
        Put(s, 1, 3000, 3000 - 1400);
        var events = Run(s, 1, Buttons.Special);
        Assert.DoesNotContain(events, e => e.T == Ev.Blink);
        Assert.Equal(Ships.Wisp.MaxEnergy, wisp.Energy);

        Put(s, 1, 6000, 6000);
        events = Run(s, 1, Buttons.Special);
        Assert.Contains(events, e => e.T == Ev.Blink);
        // The wisp lands within 10 px of 1600, which is 1400 px ahead of its start at 3000.
        Assert.InRange(wisp.Y / 32, 3000 - 1400 - 10, 3000 - 1400 + 10);
    }

    [Fact]
    public void The_planet_pulls_and_ramming_it_costs_a_quarter_of_the_crew()
    {
        var s = Arrived(new MatchSettings { Asteroids = 0 }, ["bulwark"], ["wisp"]);
        var planet = s.Elements.Single(e => e.K == Kind.Planet);
        // With no asteroids, the planet is the only element besides the ships. The ship starts 600
        // px to its left, so gravity adds speed along +x only.
        var ship = Put(s, 0, planet.X / 32 - 600, planet.Y / 32);
        Put(s, 1, 100, 100);
        Run(s, 1);
        Assert.True(ship.Vx > 0 && ship.Vy == 0, "pulled toward the planet");

        // The ship is now 200 px away and moving toward the planet at W2V(40). Within 8 frames it
        // rams, and a full crew of 36 loses a quarter, 9.
        Put(s, 0, planet.X / 32 - 200, planet.Y / 32, 4);
        ship.Vx = Fixed.W2V(40);
        var events = Run(s, 8);
        Assert.Equal(36 - 9, ship.Crew);
        Assert.Contains(events, e => e.T == Ev.Snd && e.Name == "thud");
    }

    [Fact]
    public void A_broken_asteroid_turns_to_rubble_then_a_fresh_asteroid()
    {
        var s = Arrived(new MatchSettings { Planet = false, Asteroids = 1 }, ["wisp"], ["wisp"]);
        var rock = s.Elements.Single(e => e.K == Kind.Asteroid);
        // One point of damage breaks the asteroid. The next step turns it to rubble, and six more
        // steps replace the rubble with a new asteroid with a new Id.
        Mechanics.DoDamage(s, rock, 1);
        var events = Run(s, 1);
        Assert.Contains(events, e => e.T == Ev.Rubble);
        Assert.DoesNotContain(s.Elements, e => e.K == Kind.Asteroid);
        Assert.Single(s.Elements, e => e.K == Kind.Rubble);
        Run(s, 6);
        Assert.DoesNotContain(s.Elements, e => e.K == Kind.Rubble);
        Assert.NotEqual(rock.Id, s.Elements.Single(e => e.K == Kind.Asteroid).Id);
    }

    [Fact]
    public void A_lost_ship_gives_240_frames_to_choose_then_the_next_ship()
    {
        var s = Arrived(Empty, ["wisp", "kestrel", "mantis"], ["bulwark"]);
        // The lost ship puts the player in Choose with a ChooseFrames countdown.
        var events = Kill(s, 0);
        Assert.Contains(events, e => e.T == Ev.Boom);
        Assert.Contains(events, e => e.T == Ev.Kill && e.Victim == 0);
        var p = s.Players[0];
        Assert.Equal((PlayerStatus.Choose, Simulation.ChooseFrames), (p.Status, p.Timer));
        Run(s, Simulation.ChooseFrames - 1);
        Assert.Equal(PlayerStatus.Choose, p.Status);
        // When the countdown runs out, the next unused slot, the kestrel, warps in.
        Run(s, 1);
        Assert.Equal((PlayerStatus.Warp, "kestrel"), (p.Status, p.Warp!.Type));

        // A pick takes the chosen slot at once; a used slot is ignored.
        Run(s, 15);
        Kill(s, 0);
        // The second FrameInput argument is the pick. Slot 1 is used, so the player stays in
        // Choose; slot 2 takes effect at once.
        Simulation.Step(s, [new FrameInput(0, 1), new FrameInput(0)]);
        Assert.Equal(PlayerStatus.Choose, p.Status);
        Simulation.Step(s, [new FrameInput(0, 2), new FrameInput(0)]);
        Assert.Equal("mantis", p.Warp!.Type);
    }

    [Fact]
    public void An_empty_fleet_is_out_and_the_last_team_standing_wins_72_frames_later()
    {
        // A player with an empty fleet is out from the start.
        var s = Arrived(Empty, ["wisp"], ["wisp"], []);
        Assert.Equal(PlayerStatus.Out, s.Players[2].Status);
        Kill(s, 1);
        Assert.Equal(PlayerStatus.Out, s.Players[1].Status);
        // Player 1's only ship is lost, leaving one team, and the game-over countdown starts.
        Assert.Equal(Simulation.GameOverDelay, s.OverTimer);
        Run(s, Simulation.GameOverDelay - 1);
        Assert.False(s.Over);
        var events = Run(s, 1);
        Assert.True(s.Over);
        Assert.Equal(0, s.Winner);
        Assert.Contains(events, e => e.T == Ev.Over && e.Winner == 0);
    }

    [Fact]
    public void Equal_seeds_and_inputs_give_equal_hashes_and_a_clone_leaves_its_source_alone()
    {
        // Plays 120 frames with button masks drawn from the frame number, so equal seeds get equal
        // inputs.
        SimState Play(int seed)
        {
            var s = Simulation.CreateState(new MatchSettings(), [new RosterEntry { Fleet = ["kestrel"] }, new RosterEntry { Team = 1, Fleet = ["harrier"] }], seed);
            for (int f = 0; f < 120; f++) Simulation.Step(s, [new FrameInput(f % 7 == 0 ? 8 : 4 | (f & 1)), new FrameInput(f % 5 == 0 ? 24 : 2)]);
            return s;
        }
        var a = Play(3);
        Assert.Equal(Simulation.Hash(a), Simulation.Hash(Play(3)));
        // A different seed changes the hash for these inputs.
        Assert.NotEqual(Simulation.Hash(a), Simulation.Hash(Play(4)));

        uint before = Simulation.Hash(a);
        // Stepping the clone 30 frames leaves the source's hash and frame count untouched.
        var copy = a.Clone();
        Run(copy, 30, Buttons.Weapon | Buttons.Thrust, Buttons.Special);
        Assert.Equal(before, Simulation.Hash(a));
        Assert.Equal(120, a.Frame);
    }

    /// <summary>Destroys a player's ship and steps past its explosion.</summary>
    private static List<GameEvent> Kill(SimState s, int player)
    {
        // The damage is credited to the other player of a two-player match, 1 - player.
        Mechanics.DoDamage(s, Ship(s, player), 99, 1 - player);
        // The events DoDamage has already queued are copied first, so they are returned together
        // with those of the later steps.
        var events = s.Events.ToList();
        events.AddRange(Run(s, 1 + Mechanics.ExplosionFrames));
        return events;
    }
}
