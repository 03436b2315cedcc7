/*
 * Starts Pilot with command-line dev flags. The first test swaps Console.Out for a StringWriter,
 * restoring it in finally, and parses the "[dev] final frame=N desyncs=M" line from a practice
 * match run on autopilot. The second checks that the bot, fleet, window size, name and screenshot
 * flags set up the room, the viewport and PNG files.
 */
using Godot;
using Lanretia.Game.Battle;
using Lanretia.Game.Ui;
using Xunit;

namespace Lanretia.Tests.Game;

public class DevHookTests
{
    [Fact]
    public void Practice_start_fly_quit_after_plays_and_prints_the_final_frame()
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            var p = new Pilot("--practice", "--start", "--fly", "--quit-after=12");
            bool quit = false;
            // Step returns true once the app has quit, and the loop allows at most 1200 steps.
            for (int i = 0; i < 60 * 20 && !quit; i++) quit = p.Step();
            Assert.True(quit);
        }
        finally { Console.SetOut(console); }
        var final = System.Text.RegularExpressions.Regex.Match(output.ToString(), @"\[dev\] final frame=(\d+) desyncs=(\d+)");
        Assert.True(final.Success, output.ToString());
        Assert.InRange(int.Parse(final.Groups[1].Value), 200, 300);     // 12 s at 24 frames, less the 1.2 s lead-in
        Assert.Equal("0", final.Groups[2].Value);
    }

    [Fact]
    public void Bots_fleet_size_and_shots_hooks_set_up_the_room_window_and_files()
    {
        var shots = Directory.CreateTempSubdirectory("starfray-shots-").FullName;
        var p = new Pilot("--practice", "--bots=2", "--fleet=wisp,kestrel", "--size=800x600", $"--shots={shots}", "--shot-every=0.5", "--name=Dev");
        // Three bot-level selectors and a fleet worth 24 of 50 points must show within 5 s.
        Assert.True(p.Until(() => p.Options("bot · easy").Count == 3 && p.Showing("24 / 50 points"), 5));
        Assert.Equal([1, 2, 2], p.Options("bot · easy").Select(o => o.Selected));     // the practice bot, then two hard ones
        Assert.Equal(new Vector2(800, 600), p.Main.GetViewport().GetVisibleRect().Size);
        Assert.True(p.Until(() => Directory.GetFiles(shots).Length >= 2, 3));
        // Screenshots are named after the --name value with a two-digit index, starting at 00.
        var png = File.ReadAllBytes(Path.Combine(shots, "Dev-00.png"));
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
        // PNG files store the image width big-endian at byte 16, right after the signature and the
        // header chunk's length and type.
        Assert.Equal(800, System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)));
        Assert.True(p.One<RoomScreen>().Visible);
    }
}
