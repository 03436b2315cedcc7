/*
 * Round-trips a snapshot of a 200-frame bot match through Encode and Decode. It checks that the
 * copy hashes like the live state and stays equal to it over further steps. It also checks that
 * broken bytes decode to null.
 */
using Lanretia.Core.Net;
using Lanretia.Core.Sim;
using Xunit;

namespace Lanretia.Tests.Core;

public class MsgTests
{
    [Fact]
    public void A_snapshot_survives_the_wire_and_plays_on_identically()
    {
        var host = new MatchHost(new MatchSettings(),
            [new RosterEntry { Name = "A", Fleet = ["harrier", "warden"], Bot = "hard" }, new RosterEntry { Name = "B", Team = 1, Fleet = ["mantis"], Bot = "hard" }], 5);
        for (int i = 0; i < 200; i++) host.Tick();
        var back = Msg.Decode(new Msg("snap") { State = host.State }.Encode())!;
        Assert.Equal("snap", back.T);
        var copy = back.State!;
        Assert.Equal(Simulation.Hash(host.State), Simulation.Hash(copy));
        var inputs = new[] { new FrameInput(Buttons.Weapon | Buttons.Special), new FrameInput(Buttons.Thrust | Buttons.Weapon) };
        // Both states step 100 frames on the same firing inputs, so equal hashes afterwards show
        // the decoded copy behaves like the original.
        for (int i = 0; i < 100; i++) { Simulation.Step(host.State, inputs); Simulation.Step(copy, inputs); }
        Assert.Equal(Simulation.Hash(host.State), Simulation.Hash(copy));
    }

    [Fact]
    public void Malformed_bytes_decode_to_null()
    {
        // A cut-off object and text that is not JSON each decode to null.
        Assert.Null(Msg.Decode("{\"T\":"u8));
        Assert.Null(Msg.Decode("not json"u8));
        Assert.Equal(3, Msg.Decode(new Msg("in") { F = 3, B = 4 }.Encode())!.F);
    }
}
