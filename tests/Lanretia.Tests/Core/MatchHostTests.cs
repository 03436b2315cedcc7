/*
 * Checks how MatchHost chooses each seat's key on every tick and how bot seats treat submitted
 * keys. Also checks how ship selections queue and on which frames a state hash rides the record.
 * Tick n returns the record for frame n, so after three ticks the next frame to run is 4.
 */
using Lanretia.Core.Net;
using Lanretia.Core.Sim;
using Xunit;

namespace Lanretia.Tests.Core;

public class MatchHostTests
{
    private static MatchHost Host(string? bot = null) => new(Arena.Empty,
        [new RosterEntry { Name = "A", Fleet = ["wisp"] }, new RosterEntry { Name = "B", Team = 1, Fleet = ["wisp"], Bot = bot }], 3);

    [Fact]
    public void Each_tick_takes_the_frames_key_else_a_late_key_once_else_the_last()
    {
        var h = Host();
        // The returned numbers in this test equal the key's frame minus the next frame to run: 1 −
        // 1 = 0, 3 − 1 = 2 and, later, 2 − 4 = −2.
        Assert.Equal(0, h.SubmitInput(0, 1, Buttons.Thrust));
        Assert.Equal(2, h.SubmitInput(0, 3, Buttons.Left));
        Assert.Equal(Buttons.Thrust, h.Tick().Bits[0]);
        Assert.Equal(Buttons.Thrust, h.Tick().Bits[0]);       // nothing for frame 2: the last key again
        Assert.Equal(Buttons.Left, h.Tick().Bits[0]);
        Assert.Equal(-2, h.SubmitInput(0, 2, Buttons.Weapon | 64));
        Assert.Equal(Buttons.Weapon, h.Tick().Bits[0]);       // late, and masked to the five buttons
        Assert.Equal(Buttons.Weapon, h.Tick().Bits[0]);       // used once, then it is simply the last key
        h.SubmitInput(0, h.Frame + 1 + 240, Buttons.Right);   // too far ahead: dropped
        // The dropped key's frame, Frame + 1 + 240, is reached within these 241 ticks, yet Right
        // never appears.
        for (int i = 0; i < 241; i++) Assert.Equal(Buttons.Weapon, h.Tick().Bits[0]);
    }

    [Fact]
    public void Bot_seats_ignore_keys_until_a_human_takes_over()
    {
        var h = Host(bot: "easy");
        h.SubmitInput(1, 1, Buttons.Weapon);
        Assert.NotEqual(Buttons.Weapon, h.Tick().Bits[1] & Buttons.Weapon);
        h.SetBot(1, null);
        h.SubmitInput(1, h.Frame + 1, Buttons.Weapon);
        Assert.Equal(Buttons.Weapon, h.Tick().Bits[1]);
        h.SetBot(0, "hard");
        // Gives 0, not the 4 the pattern above would give, once seat 0 is handed to a bot.
        Assert.Equal(0, h.SubmitInput(0, h.Frame + 5, Buttons.Thrust));
    }

    [Fact]
    public void Selects_queue_up_to_four_and_hashes_ride_every_48th_frame()
    {
        var h = Host();
        for (int i = 0; i < 6; i++) h.SubmitSelect(0, i);
        // Six selects are submitted, one comes out per tick, and only the first four were kept.
        var sels = Enumerable.Range(0, 6).Select(_ => h.Tick().Sel?[0] ?? -1).ToArray();
        Assert.Equal([0, 1, 2, 3, -1, -1], sels);
        var records = Enumerable.Range(0, 90).Select(_ => h.Tick()).ToList();
        // Of frames 7 to 96, only 48 and 96 carry a hash.
        Assert.Equal([48, 96], records.Where(r => r.H != null).Select(r => r.F));
        Assert.Equal(Simulation.Hash(h.State), records.Single(r => r.F == 96).H);
    }
}
