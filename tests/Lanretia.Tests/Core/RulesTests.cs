/*
 * Checks the Rules helpers that bound match settings, trim a requested fleet to the budget and
 * fleet size, build random fleets, and clean player names.
 */
using Lanretia.Core;
using Lanretia.Core.Sim;
using Xunit;

namespace Lanretia.Tests.Core;

public class RulesTests
{
    [Fact]
    public void Sanitize_clamps_each_setting_to_its_option_range()
    {
        var s = Rules.Sanitize(new MatchSettings { Budget = 5, MaxFleet = 99, Asteroids = -3, Arena = 1.3, Mode = "duel" });
        // Budget 5 rises to 11, MaxFleet 99 falls to 10, Asteroids −3 rises to 0, Arena 1.3 snaps
        // to 1.25 and the mode duel becomes ffa.
        Assert.Equal((11, 10, 0, 1.25, "ffa"), (s.Budget, s.MaxFleet, s.Asteroids, s.Arena, s.Mode));
        // Only the range is bounded: 40 is no option but stays; the arena snaps to quarters and caps at 2.
        s = Rules.Sanitize(new MatchSettings { Budget = 40, Arena = 3, Mode = "teams" });
        Assert.Equal((40, 2.0, "teams"), (s.Budget, s.Arena, s.Mode));
    }

    [Fact]
    public void SanitizeFleet_skips_unknown_and_unaffordable_ships_and_stops_at_the_size()
    {
        var cfg = new MatchSettings { Budget = 30, MaxFleet = 3 };
        // bulwark (25) would pass the budget after the kestrel (13), but the wisp (11) still fits.
        Assert.Equal(["kestrel", "wisp"], Rules.SanitizeFleet(["nope", "kestrel", "bulwark", "wisp"], cfg));
        // Repeats are allowed, and the third wisp is cut by MaxFleet 2, not by the budget of 200.
        Assert.Equal(["wisp", "wisp"], Rules.SanitizeFleet(["wisp", "wisp", "wisp"], new MatchSettings { Budget = 200, MaxFleet = 2 }));
    }

    [Fact]
    public void RandomFleet_keeps_to_the_rules_and_is_never_empty()
    {
        var cfg = new MatchSettings { Budget = 50, MaxFleet = 3 };
        for (int seed = 0; seed < 30; seed++)
        {
            var fleet = Rules.RandomFleet(cfg, new Random(seed));
            Assert.InRange(fleet.Length, 1, 3);
            Assert.True(Ships.FleetCost(fleet) <= 50);
        }
        // A budget of 5 is below even the wisp's cost of 11, yet the fleet still holds one wisp.
        Assert.Equal(["wisp"], Rules.RandomFleet(new MatchSettings { Budget = 5, MaxFleet = 3 }, new Random(1)));
    }

    [Fact]
    public void CleanName_drops_odd_characters_trims_and_cuts_to_sixteen()
    {
        // The angle brackets are dropped while inner spaces and the exclamation mark stay, and
        // outer spaces are trimmed.
        Assert.Equal("Ace script!", Rules.CleanName("  Ace <script>!  "));
        Assert.Equal("Pilot", Rules.CleanName("   "));
        // Input with nothing left gives the fallback: Pilot by default, or the second argument.
        Assert.Equal("Guest", Rules.CleanName("<>{}", "Guest"));
        Assert.Equal("Abcdefghijklmnop", Rules.CleanName("Abcdefghijklmnopqrstuvwxyz"));
    }
}
