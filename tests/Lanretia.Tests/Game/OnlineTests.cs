/*
 * Drives the networked game end to end against a room server started in-process for each test.
 * Each test builds `Pilot` games pointed at that server and works their UI by pressing buttons and
 * filling fields. `Run` steps every game on the wall clock until a UI condition holds, because the
 * server keeps real time rather than stepped time. `Host` and `Join` are the shared setup: one
 * creates a room, the other enters a code and password, and both wait for the room screen. The
 * last test launches two separate game processes instead of in-process pilots.
 */
using System.Diagnostics;
using System.Net.WebSockets;
using Godot;
using Lanretia.Core.Net;
using Lanretia.Game.Battle;
using Lanretia.Game.Ui;
using Lanretia.Server;
using Xunit;

namespace Lanretia.Tests.Game;

/// <summary>The server program in-process on a free loopback port, with games pointed at it.</summary>
public class OnlineTests : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit calls on each new test instance before the test
    /// body runs, so the null! only covers the moment before that call.
    /// </summary>
    private RoomService _server = null!;

    /// <summary>
    /// Port 0 lets the OS choose a free loopback port, so tests can run side by side; clients then
    /// learn the address from WebSocketUrl.
    /// </summary>
    public async Task InitializeAsync() => _server = await RoomService.StartAsync("--urls", "http://127.0.0.1:0");
    public async Task DisposeAsync() => await _server.DisposeAsync();

    /// <summary>
    /// Every client gets the server and callsign as flags, and any extra flags such as --fly are
    /// appended after them.
    /// </summary>
    private Pilot Client(string name, params string[] more) => new([$"--server={_server.WebSocketUrl}", $"--name={name}", .. more]);

    /// <summary>Runs the games on the real clock (the server keeps real time) until done holds.</summary>
    private static async Task<bool> Run(Func<bool> done, double seconds, params Pilot[] games)
    {
        // Each game is stepped by the real time since the previous pass, so game clocks keep pace
        // with the server: a pass that wakes 9 ms after the last one steps every game by 0.009 s.
        var clock = Stopwatch.StartNew();
        double last = 0;
        // done is checked before any step, so a condition already true returns without stepping at
        // all.
        while (!done() && clock.Elapsed.TotalSeconds < seconds)
        {
            await Task.Delay(8);
            double now = clock.Elapsed.TotalSeconds;
            foreach (var g in games) g.Step(now - last);
            last = now;
        }
        // done is asked once more so a condition met on the final step still counts; false means
        // the time limit ran out first.
        return done();
    }

    /// <summary>
    /// The code is shown as a button reading "CODE " plus the code, and [5..] drops those five
    /// characters, so "CODE AB12" gives "AB12".
    /// </summary>
    private static string Code(Pilot p) => p.Shown<Button>().First(b => b.Text.StartsWith("CODE ")).Text[5..];

    private async Task<Pilot> Host(bool listed = false, string password = "", params string[] more)
    {
        var host = Client("Hana", more);
        // One step first so the home screen and its controls exist before they are looked up.
        host.Step();
        // Single fails the test if the checkbox is missing or appears more than once.
        host.All<CheckBox>().Single(c => c.Text == "List in public rooms").ButtonPressed = listed;
        host.Field("Password (optional)").Text = password;
        host.Press("Create room");
        // Only the host is stepped here; the room screen shows once the server has answered the
        // create.
        Assert.True(await Run(() => host.One<RoomScreen>().Visible, 10, host));
        return host;
    }

    private async Task Join(Pilot guest, string code, string password, params Pilot[] others)
    {
        // Fields are found by their placeholder text, so Field works whether or not the field is
        // visible.
        guest.Field("CODE").Text = code;
        guest.Field("Password, if any").Text = password;
        guest.Press("Join");
        // The other games are stepped too, so their views keep up with the server while the guest
        // waits.
        Assert.True(await Run(() => guest.One<RoomScreen>().Visible, 10, [guest, .. others]));
    }

    [Fact]
    public async Task Start_shows_the_saved_callsign_and_server_and_asks_for_the_room_list_while_home()
    {
        using var raw = new ClientWebSocket();
        await raw.ConnectAsync(new Uri(_server.WebSocketUrl), default);
        // hello goes out before create, giving the raw client the name that later appears in the
        // listed room's title.
        await raw.SendAsync(new Msg("hello") { Name = "Rae" }.Encode(), WebSocketMessageType.Binary, true, default);
        await raw.SendAsync(new Msg("create") { Public = true }.Encode(), WebSocketMessageType.Binary, true, default);
        // A config file in a fresh folder stands for a previous run, holding a saved callsign and
        // server.
        var dir = Directory.CreateTempSubdirectory("starfray-").FullName;
        File.WriteAllText(Path.Combine(dir, "lanretia.cfg"), $"[pilot]\n\nname=\"Maverick\"\n\n[net]\n\nserver=\"{_server.WebSocketUrl}\"\n");

        // Again starts a game on that folder, so the home screen must read both values back from
        // the file.
        var p = Pilot.Again(dir);
        p.Step();
        var home = p.One<HomeScreen>();
        Assert.True(home.Visible);
        Assert.Equal(("Maverick", _server.WebSocketUrl), (home.NameEdit.Text, home.ServerUrl));
        // The public list reaches the home screen on its own, without any button being pressed.
        Assert.True(await Run(() => p.Showing("Rae's room"), 10, p));

        // Submitting a different address on the home screen writes it to the config straight away.
        p.Submit(p.All<LineEdit>().Single(l => l.Text == _server.WebSocketUrl), "ws://127.0.0.1:9/ws");
        Assert.Contains("server=\"ws://127.0.0.1:9/ws\"", p.Config);
        home.NameEdit.Text = "  Mav<erick>  ";
        p.Press("Practice vs bots");
        // After Practice is pressed with the padded, bracketed name typed in, the saved name must
        // still read "Maverick".
        Assert.Contains("name=\"Maverick\"", p.Config);
    }

    [Fact]
    public async Task Create_seats_me_as_host_and_a_listed_locked_room_asks_for_its_password_from_the_list()
    {
        var host = await Host(listed: true, password: "pw");
        string code = Code(host);
        // Room codes are four characters long.
        Assert.Equal(4, code.Length);
        // The room's flags and the host's own tags are rendered as buttons, each found once by its
        // text.
        Assert.True(host.Buttons("PUBLIC").Count == 1 && host.Buttons("PASSWORD").Count == 1);
        Assert.True(host.Buttons("HOST").Count == 1 && host.Buttons("YOU").Count == 1);
        Assert.NotEmpty(host.Buttons("Start match"));

        var guest = Client("Gil");
        // The listed room appears on the guest's home screen as a "Join <code>" button, so the
        // host is stepped too while the list arrives.
        Assert.True(await Run(() => guest.Buttons($"Join {code}").Count == 1, 10, guest, host));
        guest.Press($"Join {code}");
        // Asserted with no step in between, so the password prompt appears as soon as Join is
        // pressed with an empty password.
        Assert.True(guest.Showing($"Room {code} needs a password."));
        guest.Field("Password, if any").Text = "pw";
        guest.Press($"Join {code}");
        // Success is seen from the host's side, as Gil's row appearing in the room.
        Assert.True(await Run(() => host.Showing("Gil"), 10, guest, host));
        Assert.True(guest.One<RoomScreen>().Visible);
    }

    [Fact]
    public async Task Join_by_code_enters_with_the_right_code_and_toasts_the_servers_refusal_otherwise()
    {
        var host = await Host(password: "pw");
        var guest = Client("Gil");
        guest.Step();
        // Pressed while the address can't connect, the join goes out on the address typed next.
        var address = guest.All<LineEdit>().Single(l => l.Text == _server.WebSocketUrl);
        // This address cannot connect, so the Join pressed next has no live server to go to.
        guest.Submit(address, "ws://127.0.0.1:9/ws");
        guest.Field("CODE").Text = "ZZZZ";
        guest.Press("Join");
        // Switching back to the real server address lets the pending join go out, and the server's
        // refusal comes back as a toast.
        guest.Submit(address, _server.WebSocketUrl);
        Assert.True(await Run(() => guest.Showing("No room with code ZZZZ."), 10, guest, host));
        guest.Field("CODE").Text = Code(host);
        guest.Field("Password, if any").Text = "nope";
        guest.Press("Join");
        Assert.True(await Run(() => guest.Showing("Wrong password."), 10, guest, host));
        // A refusal leaves the guest on the home screen.
        Assert.True(guest.One<HomeScreen>().Visible);
        await Join(guest, Code(host), "pw", host);
        Assert.True(await Run(() => host.Showing("Gil"), 10, guest, host));
    }

    [Fact]
    public async Task The_guest_readies_the_host_starts_and_both_fly_to_the_results_in_step()
    {
        // Both pilots get --fly, and the frame and resync checks below are made with it set.
        var host = await Host(more: "--fly");
        var guest = Client("Gil", "--fly");
        await Join(guest, Code(host), "", host);
        guest.Press("Ready up");
        // The host sees the guest's readiness as a "ready" label on the guest's row.
        Assert.True(await Run(() => host.Shown<Label>().Any(l => l.Text == "ready"), 10, guest, host));
        host.Press("Start match");
        Assert.True(await Run(() => host.All<BattleView>().Any() && guest.All<BattleView>().Any(), 10, guest, host));
        // Frame counts the guest's simulation steps; passing 100 shows the match keeps running
        // over the network.
        Assert.True(await Run(() => guest.One<BattleView>().S.Frame > 100, 15, guest, host));
        // The battle stats text for either pilot must not mention resyncs.
        Assert.All(new[] { host, guest }, g => Assert.DoesNotContain("resyncs", g.One<BattleView>().Stats));
        // The two simulations may drift apart by at most 12 frames either way.
        Assert.InRange(host.One<BattleView>().S.Frame - guest.One<BattleView>().S.Frame, -12, 12);

        host.Key(Key.Escape);
        // Press only finds shown buttons, so "End match" must already be visible after the Escape
        // key, with no step in between.
        host.Press("End match");
        // Both pilots must reach the results, so ending on the host carries over to the guest.
        Assert.True(await Run(() => host.One<GameUi>().ResultsOpen && guest.One<GameUi>().ResultsOpen, 10, guest, host));
        Assert.True(guest.Showing("Match ended"));
    }

    [Fact]
    public async Task A_leaving_guest_frees_its_slot_and_a_leaving_host_hands_the_room_on()
    {
        var host = await Host();
        string code = Code(host);
        var guest = Client("Gil");
        await Join(guest, code, "", host);
        Assert.True(await Run(() => host.Buttons("Kick").Count == 1, 10, guest, host));   // a kick on every other pilot's row
        // Leaving takes the guest home, and its row, with its Kick button, goes from the host's
        // room.
        guest.Press("Leave");
        Assert.True(await Run(() => host.Buttons("Kick").Count == 0 && guest.One<HomeScreen>().Visible, 10, guest, host));

        // The same code still works, so the room outlived the guest's leaving.
        await Join(guest, code, "", host);
        Assert.True(await Run(() => host.Buttons("Kick").Count == 1, 10, guest, host));
        host.Press("Leave");
        // When the host leaves, the remaining pilot is named host in a message shown to it.
        Assert.True(await Run(() => guest.Showing("Hana left. Gil is now the host."), 10, guest, host));
        // Host controls move with the role: the HOST tag and Start match now show on Gil's screen.
        Assert.Single(guest.Buttons("HOST"));
        Assert.NotEmpty(guest.Buttons("Start match"));
    }

    [Fact]
    public async Task A_dropped_socket_reconnects_with_its_token_into_the_running_match()
    {
        var host = await Host();
        var guest = Client("Gil");
        await Join(guest, Code(host), "", host);
        guest.Press("Ready up");
        Assert.True(await Run(() => host.Shown<Label>().Any(l => l.Text == "ready"), 10, guest, host));
        host.Press("Start match");
        // The drop only happens once the guest is past frame 40, well inside a running match.
        Assert.True(await Run(() => guest.All<BattleView>().Any() && guest.One<BattleView>().S.Frame > 40, 15, guest, host));

        // Pull the guest's cable: its socket closes under it.
        var online = typeof(Lanretia.Game.Main).GetField("_online", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(guest.Main)!;
        // Reflection reaches the private _online field on Main and its _ws socket; closing that
        // socket cuts the connection from the client side.
        var socket = (WebSocketPeer)online.GetType().GetField("_ws", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(online)!;
        socket.Close();
        // The host first sees the loss with autopilot taking over, then the reconnect, in that
        // order.
        Assert.True(await Run(() => host.Showing("Gil lost connection — autopilot engaged."), 10, guest, host));
        Assert.True(await Run(() => host.Showing("Gil reconnected."), 10, guest, host));
        int frame = guest.One<BattleView>().S.Frame;
        // After the reconnect the guest's frame must climb by more than 24, so its simulation is
        // running again.
        Assert.True(await Run(() => guest.One<BattleView>().S.Frame > frame + 24, 10, guest, host));
        Assert.True(guest.One<GameUi>().Visible);
    }

    [Fact]
    public async Task The_readme_dev_flow_creates_joins_and_plays_in_two_processes()
    {
        string game = Path.Combine(AppContext.BaseDirectory, "GodotStandIn.dll");
        // The host writes its room code to this file and the guest reads it through the @ prefix,
        // which joins the two processes without any other channel.
        string codeFile = Path.Combine(Directory.CreateTempSubdirectory("starfray-").FullName, "code.txt");
        Process Launch(string name, params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            foreach (var a in new[] { game, $"--server={_server.WebSocketUrl}", $"--name={name}" }.Concat(args)) psi.ArgumentList.Add(a);
            // Each process gets its own user folder, so their saved configs stay apart.
            psi.Environment["GODOT_USER_DIR"] = Directory.CreateTempSubdirectory("starfray-").FullName;
            return Process.Start(psi)!;
        }
        using var host = Launch("Hana", "--create", $"--code-out={codeFile}", "--start-when=2", "--fly", "--quit-after=12");
        using var guest = Launch("Gil", $"--join-code=@{codeFile}", "--ready", "--fly", "--quit-after=11");
        // Both outputs are read together before waiting for exit, so neither process can stall on
        // a full stdout pipe.
        var outputs = await Task.WhenAll(host.StandardOutput.ReadToEndAsync(), guest.StandardOutput.ReadToEndAsync());
        await Task.WhenAll(host.WaitForExitAsync(), guest.WaitForExitAsync());
        // The host's printed code must match the one it wrote to the shared file.
        Assert.Contains("[dev] room code " + File.ReadAllText(codeFile), outputs[0]);
        foreach (var output in outputs)
        {
            // Each process must print a final frame line with desyncs=0; in "final frame=60
            // desyncs=0", group 1 is 60, which passes the check below.
            var final = System.Text.RegularExpressions.Regex.Match(output, @"final frame=(\d+) desyncs=0");
            Assert.True(final.Success, output);
            Assert.True(int.Parse(final.Groups[1].Value) > 48, output);
        }
    }
}
