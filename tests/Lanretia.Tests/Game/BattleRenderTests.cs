/*
 * Plays whole practice matches through the Godot UI with all eight ships and fire and special
 * held. Each step records the Look of every projectile and laser in the battle. It repeats, up to
 * three matches, until results are showing and every Look except None and Laser has been seen.
 * Then it checks that each feed entry has parts.
 */
using Godot;
using Lanretia.Core.Sim;
using Lanretia.Game;
using Lanretia.Game.Battle;
using Lanretia.Game.Ui;
using Xunit;

namespace Lanretia.Tests.Game;

public class BattleRenderTests
{
    [Fact]
    public void A_whole_match_with_every_ships_weapon_and_special_draws_without_an_error()
    {
        // All eight ships (budget 200, fleet size 8) against three bots, fire and special held.
        int[] fleet = [0, 1, 2, 3, 4, 5, 6, 7];
        var p = MatchUiTests.Match(fleet, 6, 6, 2);
        Input.ActionPress(Controls.Fire);
        Input.ActionPress(Controls.Special);
        var ui = p.One<GameUi>();
        var looks = new HashSet<Look>();
        var all = Enum.GetValues<Look>().Except([Look.None, Look.Laser]).ToHashSet();
        double choosing = 0;
        // Stops early only when results are open and every Look has been seen.
        for (int round = 0; round < 3 && !(ui.ResultsOpen && looks.IsSupersetOf(all)); round++)
        {
            // A match may end before my last ships launch, or never end. Then play another, last ships first.
            if (round > 0) { Array.Reverse(fleet); MatchUiTests.Replay(p, fleet); }
            // Each match gets up to 1200 s of UI time in 0.05 s steps.
            for (double t = 0; t < 1200 && !ui.ResultsOpen; t += 0.05)
            {
                p.Step(0.05);
                var battle = p.All<BattleView>().SingleOrDefault();
                if (battle == null) continue;
                foreach (var e in battle.S.Elements) if (e.K is Kind.Proj or Kind.Laser) looks.Add(e.Look);
                // A ship-pick button is enabled, starts with a digit and contains " · ".
                var pick = p.Shown<Button>().FirstOrDefault(b => !b.Disabled && char.IsDigit(b.Text[0]) && b.Text.Contains(" · "));
                // It is pressed once it has been showing for over a second, and the timer resets
                // whenever no pick is shown.
                choosing = pick == null ? 0 : choosing + 0.05;
                if (choosing > 1) pick!.EmitSignal("pressed");
            }
        }
        Input.ActionRelease(Controls.Fire);
        Input.ActionRelease(Controls.Special);
        Assert.True(ui.ResultsOpen);
        Assert.Superset(all, looks);
        Assert.All(p.One<BattleView>().Feed, f => Assert.NotEmpty(f.Parts));
    }
}
