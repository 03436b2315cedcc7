/*
 * Checks bot decisions in three tests. In the first, the bot's own ship has been destroyed and it
 * chooses a replacement; in the second, it turns toward a placed enemy and fires at it. In the
 * third, two hard bots play a hosted match to its end. The first two tests call Decide directly on
 * a state that is not stepped between calls.
 */
using Lanretia.Core.Ai;
using Lanretia.Core.Net;
using Lanretia.Core.Sim;
using Xunit;
using static Lanretia.Tests.Core.Arena;

namespace Lanretia.Tests.Core;

public class BotTests
{
    [Fact]
    public void A_choosing_bot_picks_an_unused_ship_after_its_delay()
    {
        var s = Arrived(Empty, ["wisp", "kestrel"], ["bulwark"]);
        Mechanics.DoDamage(s, Ship(s, 0), 99, 1);
        Run(s, 1 + Mechanics.ExplosionFrames);
        var bot = new Bot("normal", 5);
        int waited = 0;
        FrameInput pick;
        while ((pick = bot.Decide(s, 0)).Select < 0) waited++;
        Assert.InRange(waited, 23, 53);
        Assert.Equal(1, pick.Select);
    }

    [Fact]
    public void A_bot_turns_toward_its_enemy_and_fires_in_range()
    {
        var s = Arrived(Empty, ["kestrel"], ["bulwark"]);
        Put(s, 0, 1000, 1000, 0);
        Put(s, 1, 1400, 1000);      // to the right, out of the nose
        var bot = new Bot("hard", 1);
        Assert.Equal(Buttons.Right, bot.Decide(s, 0).Bits & (Buttons.Left | Buttons.Right));
        Put(s, 0, 1000, 1000, 4);   // now facing it, 400 px away, inside the kestrel's range
        Put(s, 1, 1500, 1000);
        Assert.NotEqual(0, bot.Decide(s, 0).Bits & Buttons.Weapon);
    }

    [Fact]
    public void Bots_fight_a_match_to_its_end()
    {
        var host = new MatchHost(new MatchSettings { MaxFleet = 2 },
            [new RosterEntry { Name = "A", Team = 0, Fleet = ["kestrel"], Bot = "hard" },
             new RosterEntry { Name = "B", Team = 1, Fleet = ["wisp"], Bot = "hard" }], 11);
        // 24 * 600 ticks is ten minutes at 24 frames a second, and -1 is accepted as a winner
        // alongside either seat.
        for (int f = 0; f < 24 * 600 && !host.State.Over; f++) host.Tick();
        Assert.True(host.State.Over);
        Assert.Contains(host.State.Winner, new[] { -1, 0, 1 });
    }
}
