/*
 * UI tests of a practice match, driven through Pilot. Match fills the shipyard, sets the budget,
 * fleet size and bots, then starts and waits for a running battle. Replay ends the match if
 * needed, goes back through the results to the lobby, and starts again. Bot play and seeds vary
 * from run to run, so the picker test tries up to three matches and fails only if no two ships are
 * lost. The menu test also checks that the options are written to the config and read back by a
 * new Pilot on the same user directory.
 */
using Godot;
using Lanretia.Core;
using Lanretia.Core.Sim;
using Lanretia.Game.Audio;
using Lanretia.Game.Battle;
using Lanretia.Game.Ui;
using Xunit;

namespace Lanretia.Tests.Game;

public class MatchUiTests
{
    /// <summary>A practice match with my fleet set through the shipyard (Ships.Ids order) and extra hard bots.</summary>
    internal static Pilot Match(int[] ships, int budgetOption, int sizeOption, int hardBots)
    {
        var p = PracticeTests.Practice();
        // The budget option is chosen, then the label naming that budget from Rules is waited for.
        PracticeTests.Budget(p, budgetOption, $"/ {Rules.BudgetOptions[budgetOption]} points");
        // The fleet-size selector is the one currently on "1 ship".
        p.Choose(p.Options("1 ship")[0], sizeOption);
        Assert.True(p.Until(() => p.Showing($"/ {Rules.MaxFleetOptions[sizeOption]} ships")));
        Fleet(p, ships);
        // Sets the practice room's existing bot, the only "easy" selector, to option 2.
        p.Choose(p.Options("easy").Single(), 2);
        for (int i = 0; i < hardBots; i++) { p.Press("Add bot"); p.Step(); }
        p.Press("Start match");
        // Waits up to 10 s for the battle to pass frame 20.
        Assert.True(p.Until(() => p.All<BattleView>().Any() && p.One<BattleView>().S.Frame > 20, 10));
        return p;
    }

    private static void Fleet(Pilot p, int[] ships)
    {
        // The Remove buttons are fetched again after each press, since each press rebuilds the
        // list.
        while (p.Buttons("Remove").Count > 0) { p.Buttons("Remove")[0].EmitSignal("pressed"); p.Step(); }
        // The same Add index may be pressed more than once, as a fleet of three wisps does.
        foreach (int s in ships) { p.Buttons("Add")[s].EmitSignal("pressed"); p.Step(); }
    }

    /// <summary>
    /// Player 0 is the local pilot.
    /// </summary>
    private static Player Me(Pilot p) => p.One<BattleView>().S.Players[0];

    /// <summary>
    /// The host ends the match if it still runs, and starts another, with a new fleet if one is given. Seeds and bot
    /// fleets are random: bots may finish each other first, or never catch an idle ship (the rules have no time limit).
    /// </summary>
    internal static void Replay(Pilot p, int[]? fleet = null)
    {
        var ui = p.One<GameUi>();
        // Escape opens the menu that holds End match.
        if (!ui.ResultsOpen) { p.Key(Key.Escape); p.Press("End match"); Assert.True(p.Until(() => ui.ResultsOpen)); }
        p.Press("Continue");
        p.Step();
        if (fleet != null) Fleet(p, fleet);
        p.Press("Start match");
        Assert.True(p.Until(() => p.All<BattleView>().Any() && !ui.ResultsOpen));
    }

    [Fact]
    public void After_a_lost_ship_the_picker_takes_a_button_or_a_number_key()
    {
        var p = Match([7, 7, 7], 2, 2, 2);                 // three wisps against three bots
        var ui = p.One<GameUi>();
        for (int round = 0; round < 3; round++)
        {
            if (round > 0) Replay(p);
            // Waits up to 300 s for the second wisp's button, which appears once the first ship is
            // lost; otherwise it tries the next match.
            if (!p.Until(() => p.Shown<Button>().Any(b => b.Text == "2 · Wisp"), 300, 0.05)) continue;
            Assert.True(p.Button("1 · Wisp").Disabled);
            Assert.True(p.Showing("Launching automatically in"));
            p.Until(() => false, 1);                       // a pilot's moment to look (a pick the host sees before its
                                                            // own state reaches Choose is spent on nothing)
            p.Press("2 · Wisp");
            Assert.True(p.Until(() => Me(p).Status != PlayerStatus.Choose, 2));
            // After picking the second wisp, the first two slots are used and the third is not.
            Assert.Equal([true, true, false], Me(p).Used);

            // Waits for a second loss that offers the third wisp.
            if (!p.Until(() => Me(p).Status == PlayerStatus.Choose && p.Shown<Button>().Any(b => b.Text == "3 · Wisp"), 300, 0.05)) continue;
            Assert.False(ui.PickNumber(2));                // slot 2 is used
            p.Until(() => false, 1);
            // The number key picks the third slot without a button press.
            p.Key(Key.Key3);
            Assert.True(p.Until(() => Me(p).Used[2], 2));
            return;
        }
        Assert.Fail("No two ships lost in three matches.");
    }

    [Fact]
    public void Chat_opens_with_enter_and_closes_with_escape()
    {
        var p = Match([0], 2, 2, 0);
        var ui = p.One<GameUi>();
        p.Key(Key.Enter);
        Assert.True(ui.Typing);
        p.Key(Key.Escape);
        Assert.False(ui.Typing);
        Assert.False(ui.MenuOpen);
        p.Key(Key.Enter);
        // Submitting the field sends the chat and closes typing.
        p.Submit(p.Field("Chat (Enter to send, Esc to cancel)"), "incoming");
        Assert.False(ui.Typing);
        Assert.True(p.Until(() => p.Showing("Ace: incoming")));
    }

    [Fact]
    public void The_menu_resumes_ends_or_leaves_and_its_options_are_kept_for_the_next_start()
    {
        var p = Match([0], 2, 2, 0);
        var ui = p.One<GameUi>();
        p.Key(Key.Escape);
        Assert.True(ui.MenuOpen);
        p.Press("Resume");
        Assert.False(ui.MenuOpen);
        p.Key(Key.Escape);
        // These changes are written to the config at once, as the next asserts show.
        p.One<HSlider>().Value = 0.3;
        p.Shown<CheckBox>().Single(c => c.Text == "Stepped zoom").ButtonPressed = true;
        p.Shown<CheckBox>().Single(c => c.Text == "Gravity well ring").ButtonPressed = false;
        Assert.True(p.One<BattleView>().StepZoom);
        Assert.Contains("volume=0.3", p.Config);
        Assert.Contains("step_zoom=true", p.Config);

        p.Press("End match");                              // I host the practice room
        Assert.True(p.Until(() => ui.ResultsOpen));
        Assert.True(p.Showing("Match ended"));
        // Escape over the results opens no menu.
        p.Key(Key.Escape);
        Assert.False(ui.MenuOpen);                         // no menu over the results
        p.Press("Continue");
        p.Step();
        // The lobby notes that the last match was aborted.
        Assert.True(p.Showing("Last match was ended early."));
        p.Press("Start match");
        Assert.True(p.Until(() => p.All<BattleView>().Any() && !ui.ResultsOpen));
        p.Key(Key.Escape);
        p.Press("Leave match");
        p.Step();
        Assert.True(p.One<HomeScreen>().Visible);
        Assert.Empty(p.All<BattleView>());

        // A new Pilot on the same user directory reads back the saved volume and checkbox options.
        var next = Pilot.Again(p.UserDir);
        next.Step();
        Assert.Equal(0.3, next.One<HSlider>().Value, 3);
        Assert.True(next.All<CheckBox>().Single(c => c.Text == "Stepped zoom").ButtonPressed);
        Assert.False(next.All<CheckBox>().Single(c => c.Text == "Gravity well ring").ButtonPressed);
        Assert.Equal(0.3f, Sfx.Volume, 3);
    }
}
