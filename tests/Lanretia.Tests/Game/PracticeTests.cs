/*
 * Plays the offline practice mode against bots, stepping the game on its own clock with no server.
 * `Practice` starts a game, sets the callsign, presses Practice vs bots and waits for the bot Vex
 * to be listed. `Budget` picks a point-budget option and waits for its label. `RoomScreenTests`
 * reuses both helpers; the test here plays one match through to its results and back home.
 */
using Lanretia.Game.Battle;
using Lanretia.Game.Ui;
using Xunit;

namespace Lanretia.Tests.Game;

public class PracticeTests
{
    /// <summary>Practice with the room cut down to one wisp a pilot, so a match ends soon.</summary>
    internal static Pilot Practice(string name = "Ace")
    {
        var p = new Pilot();
        p.Step();
        p.One<HomeScreen>().NameEdit.Text = name;
        p.Press("Practice vs bots");
        Assert.True(p.Until(() => p.Showing("Vex")));
        return p;
    }

    internal static void Budget(Pilot p, int option, string shows)
    {
        // The budget list is the first shown option list whose first item is "11 points".
        p.Choose(p.Options("11 points")[0], option);
        Assert.True(p.Until(() => p.Showing(shows)));
    }

    [Fact]
    public void Practice_plays_a_match_against_a_bot_to_the_results_and_back()
    {
        var p = Practice();
        Assert.True(p.One<RoomScreen>().Visible);
        Assert.True(p.Showing("offline practice"));
        // Selected 1 on the bot's level list is the normal level.
        Assert.Equal(1, p.Options("bot · easy").Single().Selected);     // one normal bot
        Budget(p, 0, "/ 11 points");
        p.Choose(p.Options("1 ship")[0], 0);
        Assert.True(p.Until(() => p.Showing("/ 1 ships")));

        p.Press("Start match");
        Assert.True(p.Until(() => p.All<BattleView>().Any()));
        Assert.True(p.One<GameUi>().Visible);
        Assert.False(p.One<RoomScreen>().Visible);
        // Up to 900 game seconds in 0.1 s steps, far fewer calls than stepping at 1/60 s.
        Assert.True(p.Until(() => p.One<GameUi>().ResultsOpen, 900, 0.1));
        Assert.True(p.Showing("Defeat") || p.Showing("Victory!") || p.Showing("Draw"));

        p.Press("Continue");
        // One step after Continue is needed before the room screen shows again.
        p.Step();
        Assert.True(p.One<RoomScreen>().Visible);
        Assert.Empty(p.All<BattleView>());
        Assert.True(p.Showing("Last match "));
        p.Press("Leave");
        p.Step();
        Assert.True(p.One<HomeScreen>().Visible);
    }
}
