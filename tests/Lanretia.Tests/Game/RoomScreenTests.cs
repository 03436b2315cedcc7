/*
 * Checks the room screen's controls in an offline practice session started by
 * `PracticeTests.Practice`. Each change is made through a button signal or option pick, then the
 * game is stepped until the next room view shows the result. One test empties the fleet and
 * refills it against the point budget and ship limit, checking what is saved to config. The other
 * works through teams, budget, bot levels, kicking, chat and leaving.
 */
using Godot;
using Lanretia.Game.Ui;
using Xunit;

namespace Lanretia.Tests.Game;

public class RoomScreenTests
{
    [Fact]
    public void Fleet_changes_keep_to_the_budget_and_size_and_the_accepted_fleet_is_saved_and_sent()
    {
        var p = PracticeTests.Practice();
        // Ships are removed one at a time, waiting for the count to drop each time, because the
        // list is rebuilt and the old buttons are replaced.
        while (p.Buttons("Remove").Count > 0)
        {
            int left = p.Buttons("Remove").Count;
            p.Buttons("Remove")[0].EmitSignal("pressed");
            p.Until(() => p.Buttons("Remove").Count < left);
        }
        // An empty fleet shows the default limits of 50 points and 6 ships.
        Assert.True(p.Showing("0 / 50 points · 0 / 6 ships"));
        var add = p.Buttons("Add");                        // the shipyard, in Ships.Ids order
        add[0].EmitSignal("pressed");                      // kestrel 13
        p.Step();
        p.Buttons("Add")[1].EmitSignal("pressed");         // bulwark 25
        // 13 for the kestrel plus 25 for the bulwark makes 38.
        Assert.True(p.Until(() => p.Showing("38 / 50 points")));
        p.Buttons("Add")[3].EmitSignal("pressed");         // harrier 22: over
        p.Step();
        // 38 plus the harrier's 22 would make 60, so the add is refused with a message.
        Assert.True(p.Showing("Over budget: 60 of 50 points."));
        // Only the accepted ships reach the config; the refused harrier is left out.
        Assert.Contains("fleet=PackedStringArray(\"kestrel\", \"bulwark\")", p.Config);

        p.Choose(p.Options("1 ship")[0], 1);               // 2 ships
        // With the size set to 2 ships, the two ships already in the fleet fill it.
        Assert.True(p.Until(() => p.Showing("2 / 2 ships")));
        p.Buttons("Add")[7].EmitSignal("pressed");         // a third: too many
        p.Step();
        Assert.True(p.Showing("The fleet is full: this room allows 2 ships."));
        // The refused third ship leaves the point total at 38.
        Assert.True(p.Showing("38 / 50 points"));
    }

    [Fact]
    public void Room_requests_reach_the_practice_session_and_come_back_in_the_next_view()
    {
        var p = PracticeTests.Practice("Ace");
        // No code to share in practice: no code tag, only the pilot count.
        Assert.True(p.Shown<Label>().Any(l => l.Text == "2/4 pilots") && !p.Shown<Button>().Any(b => b.Text.StartsWith("CODE")));
        // Teams: my tag switches my team, the host switches the bot's.
        p.Choose(p.Options("Free-for-all")[0], 1);
        // Picking the second mode option puts pilots on teams, shown as team tag buttons.
        Assert.True(p.Until(() => p.Buttons("RED").Count == 1));
        Assert.True(p.Options("Free-for-all")[0].Selected == 1);
        p.Buttons("BLUE")[0].EmitSignal("pressed");
        // Pressing my own BLUE tag moves me to red, so both tags read RED.
        Assert.True(p.Until(() => p.Buttons("RED").Count == 2));
        p.Buttons("RED")[1].EmitSignal("pressed");
        // The host may press the bot's tag too, which moves it back to blue.
        Assert.True(p.Until(() => p.Buttons("BLUE").Count == 1 && p.Buttons("RED").Count == 1));

        // Option 4 in the budget list is the 100-point budget.
        PracticeTests.Budget(p, 4, "/ 100 points");
        p.Choose(p.Options("easy").Single(), 2);           // the level for the next bot
        p.Press("Add bot");
        Assert.True(p.Until(() => p.Showing("Orla")));
        // The new bot, Orla, takes the level chosen before Add bot, shown on the second bot row.
        Assert.Equal(2, p.Options("bot · easy")[1].Selected);
        p.Choose(p.Options("bot · easy")[0], 0);
        Assert.True(p.Until(() => p.Options("bot · easy")[0].Selected == 0));

        // The first Kick button belongs to Vex, so Vex goes and Orla stays.
        p.Buttons("Kick")[0].EmitSignal("pressed");
        Assert.True(p.Until(() => !p.Showing("Vex")));
        Assert.True(p.Showing("Orla"));

        p.Submit(p.Field("Say something to the room…"), "  gg  ");
        // The chat line shows the message trimmed and prefixed with the sender's name.
        Assert.True(p.Until(() => p.Showing("Ace: gg")));
        Assert.True(p.Showing("Ace joined."));

        // Leave, then one step, returns to the home screen and hides the room screen.
        p.Press("Leave");
        p.Step();
        Assert.True(p.One<HomeScreen>().Visible);
        Assert.False(p.One<RoomScreen>().Visible);
    }
}
