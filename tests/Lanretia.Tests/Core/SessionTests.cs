/*
 * Drives a Session directly: each test feeds it encoded messages as numbered peers and reads back
 * what it sent through a Wire, looking up the latest message of a type for each peer. The tests
 * cover welcoming, lobby edits and host-only requests, host handoff and closing, start conditions,
 * the 24-frame-a-second broadcast, played-out results, and taking a seat back by token. Tick moves
 * a clock, _now, forward and calls Update at each step. xUnit makes a new instance for each Fact,
 * so every test starts with an empty Wire, a fresh room and the clock at zero.
 */
using Lanretia.Core.Net;
using Lanretia.Core.Sim;
using Xunit;

namespace Lanretia.Tests.Core;

public class SessionTests
{
    /// <summary>
    /// Holds every message the room sends, kept per peer in the order sent.
    /// </summary>
    private readonly Wire _wire = new();
    /// <summary>
    /// With hostOwnsRoom false the room outlives its host and passes hosting on, which the leave
    /// test relies on.
    /// </summary>
    private readonly Session _room;
    /// <summary>
    /// Time in milliseconds, moved only by Tick and never reset within a test.
    /// </summary>
    private double _now;

    public SessionTests() => _room = new Session("Room", 4, _wire.Send, hostOwnsRoom: false);

    /// <summary>
    /// Encoding first makes each request take the same decode path as bytes from a real peer.
    /// </summary>
    private void Say(int peer, Msg m) => _room.OnMessage(peer, m.Encode());

    /// <summary>Ann (peer 1) hosts, Bob (peer 2) is a guest.</summary>
    private void Seat()
    {
        // The fixed tokens let later checks call HasToken and let a new peer reconnect as Bob.
        Say(1, new Msg("hello") { Name = "Ann", Token = "ann-token-0123456789" });
        Say(2, new Msg("hello") { Name = "Bob", Token = "bob-token-0123456789" });
    }

    private void Tick(double ms)
    {
        // Steps of 1000/24 ms run until the target is reached, so Tick(1000) makes about 24 Update
        // calls. The last step may overshoot, and the excess carries into the next Tick.
        for (double end = _now + ms; _now < end;) _room.Update(_now += 1000.0 / 24);
    }

    [Fact]
    public void Hello_welcomes_under_the_hellos_token_and_the_first_pilot_hosts()
    {
        Seat();
        var ann = _wire.Last(1, "welcome")!;
        Assert.Equal(("ann-token-0123456789", "Ann"), (ann.Token, ann.Name));
        var room = _wire.Room(1);
        // The first peer to say hello hosts.
        Assert.Equal(ann.Id, room.HostId);
        Assert.Equal(["Ann", "Bob"], room.Slots.Select(s => s.Name));
        // The second seat lands on team 1.
        Assert.Equal([0, 1], room.Slots.Select(s => s.Team));
        Assert.True(_room.HasToken("bob-token-0123456789"));
        Assert.Contains("Bob joined.", _wire.Chat(1));
        // A hello without a token gets a fresh one.
        Say(3, new Msg("hello") { Name = "Cy" });
        // The fresh token is 32 lowercase hex digits.
        Assert.Matches("^[0-9a-f]{32}$", _wire.Last(3, "welcome")!.Token);
    }

    [Fact]
    public void Lobby_requests_change_the_room_and_host_only_ones_need_the_host()
    {
        Seat();
        // "nope" names no ship and is dropped, as the fleet check below shows.
        Say(2, new Msg("fleet") { Ships = ["kestrel", "nope", "wisp"] });
        Say(2, new Msg("ready") { V = 1 });
        Say(2, new Msg("team") { V = 0 });
        var bob = _wire.Room(2).Slots[1];
        Assert.Equal((true, 0), (bob.Ready, bob.Team));
        Assert.Equal(["kestrel", "wisp"], bob.Fleet);

        // Both requests come from the guest and are ignored: the budget stays at 50 and there are
        // still two slots.
        Say(2, new Msg("settings") { Settings = new MatchSettings { Budget = 11 } });
        Say(2, new Msg("addBot"));
        Assert.Equal(50, _wire.Room(1).Settings.Budget);
        Assert.Equal(2, _wire.Room(1).Slots.Length);

        // The bot takes slot index 2, the one the next two requests address.
        Say(1, new Msg("addBot") { Level = "hard" });
        Say(1, new Msg("botLevel") { I = 2, Level = "easy" });
        Say(1, new Msg("botTeam") { I = 2, V = 1 });
        // Cutting the budget to 11 checks every fleet again. Bob keeps only the wisp and loses his
        // ready flag. The bot, whose fleet is emptied, gets a new one drawn.
        Say(1, new Msg("settings") { Settings = new MatchSettings { Budget = 11, Mode = "teams" }, Public = true });
        var room = _wire.Room(1);
        Assert.Equal((11, "teams", true), (room.Settings.Budget, room.Settings.Mode, room.IsPublic));
        Assert.Equal(("bot", "easy", 1, true), (room.Slots[2].Kind, room.Slots[2].Level, room.Slots[2].Team, room.Slots[2].Ready));
        Assert.Equal(["wisp"], room.Slots[1].Fleet);          // re-sanitized to the new budget, and unready
        Assert.False(room.Slots[1].Ready);
        Assert.Equal(["wisp"], room.Slots[2].Fleet);          // an emptied bot fleet is drawn again

        // Removing the bot leaves two slots, so Bob stays at index 1.
        Say(1, new Msg("kick") { I = 2 });
        // The angle brackets are stripped, leaving "Bobby".
        Say(2, new Msg("name") { Name = "Bobby<>" });
        Say(2, new Msg("chat") { Text = "  hi all  " });
        // The surrounding spaces are trimmed, an all-space line is dropped and the 300-character
        // line is cut to 200, so exactly two "Bobby: " lines arrive.
        Say(2, new Msg("chat") { Text = "   " });
        Say(2, new Msg("chat") { Text = new string('x', 300) });
        Assert.Equal(["Ann", "Bobby"], _wire.Room(1).Slots.Select(s => s.Name));
        Assert.Contains("Bobby: hi all", _wire.Chat(1));
        Assert.Equal(2, _wire.Chat(1).Count(c => c.StartsWith("Bobby: ")));
        Assert.Contains(_wire.Chat(1), c => c == "Bobby: " + new string('x', 200));

        // Kicking a human tells that peer with a "kicked" message.
        Say(1, new Msg("kick") { I = 1 });
        Assert.NotNull(_wire.Last(2, "kicked"));
        Assert.Single(_wire.Room(1).Slots);
    }

    [Fact]
    public void Leaving_hands_the_room_on_and_the_last_human_closes_it()
    {
        Seat();
        // When the host leaves, the remaining human, Bob, becomes host.
        Say(1, new Msg("leave"));
        var room = _wire.Room(2);
        Assert.Equal(_wire.Last(2, "welcome")!.Id, room.HostId);
        Assert.Contains("Ann left. Bob is now the host.", _wire.Chat(2));
        Say(2, new Msg("addBot"));
        Say(2, new Msg("leave"));
        // Only the bot is left after Bob goes, and a room with no humans closes.
        Assert.True(_room.Closed);

        // A room its host owns (the practice host) closes when the host goes.
        var owned = new Session("Practice", 4, _wire.Send);
        owned.OnMessage(5, new Msg("hello") { Name = "Solo" });
        owned.OnMessage(6, new Msg("hello") { Name = "Guest" });
        owned.OnMessage(5, new Msg("leave"));
        Assert.True(owned.Closed);
        Assert.Equal("The host closed the room.", _wire.Last(6, "closed")!.Text);
    }

    [Fact]
    public void Start_waits_for_ready_guests_and_for_both_teams()
    {
        Seat();
        // Ann is alone on team 0 and Bob is not ready, so the start is refused.
        Say(1, new Msg("start"));
        Assert.Equal("Waiting for Bob to ready up.", _wire.Last(1, "error")!.Error);
        Say(1, new Msg("settings") { Settings = new MatchSettings { Mode = "teams" } });
        Say(2, new Msg("team") { V = 0 });
        Say(2, new Msg("ready") { V = 1 });
        // Bob is a guest, so his start request does not start the match.
        Say(2, new Msg("start"));
        Say(1, new Msg("start"));
        // Both players are now on team 0, which team mode refuses.
        Assert.Equal("Team mode needs players on both teams.", _wire.Last(1, "error")!.Error);
        Assert.False(_room.InGame);
        Say(2, new Msg("team") { V = 1 });
        Say(1, new Msg("start"));
        Assert.True(_room.InGame);
        var start = _wire.Last(2, "start")!;
        // Bob's seat index is 1, and the match begins at frame 0.
        Assert.Equal((1, 0), (start.You, start.Frame));
        Assert.Equal(["Ann", "Bob"], start.Roster!.Select(r => r.Name));
        Assert.Equal("game", _wire.Room(1).Phase);
    }

    [Fact]
    public void A_running_match_takes_keys_picks_and_resyncs_at_24_frames_a_second_until_the_host_ends_it()
    {
        Seat();
        Say(2, new Msg("ready") { V = 1 });
        Say(1, new Msg("start"));
        // At 1150 ms the 1.2 s lead-in has not passed, so no frame has gone out yet.
        Tick(1150);
        Assert.Null(_wire.Last(1, "fr"));                    // the first frame comes 1.2 s after the start
        Tick(1000);
        var frames = _wire.Of(2).Where(m => m.T == "fr").Select(m => m.Fr!).ToList();
        // One more second gives 22 to 24 frames, numbered from 1 with no gaps.
        Assert.InRange(frames.Count, 22, 24);
        Assert.Equal(Enumerable.Range(1, frames.Count), frames.Select(f => f.F));
        Assert.NotNull(_wire.Last(2, "sync"));

        int next = frames[^1].F + 1;
        // The input targets the next frame still to be sent. The resync reply is a snapshot at the
        // last frame already sent, which is next - 1.
        Say(2, new Msg("in") { F = next, B = Buttons.Thrust });
        Say(2, new Msg("sel") { Sel = 0 });
        Say(2, new Msg("resync"));
        Assert.Equal(next - 1, _wire.Last(2, "snap")!.State!.Frame);
        Tick(1000.0 / 24);
        var fr = _wire.Last(2, "fr")!.Fr!;
        // The next broadcast frame carries Bob's buttons and pick at his seat index, 1.
        Assert.Equal((next, Buttons.Thrust, 0), (fr.F, fr.Bits[1], fr.Sel![1]));

        // A guest's end request is ignored. Only the host's end aborts the match, returns the room
        // to the lobby and clears Bob's ready flag.
        Say(2, new Msg("end"));
        Assert.True(_room.InGame);
        Say(1, new Msg("end"));
        var over = _wire.Last(2, "over")!.Results!;
        Assert.True(over.Aborted);
        Assert.Equal(("lobby", false), (_wire.Room(2).Phase, _wire.Room(2).Slots[1].Ready));
    }

    [Fact]
    public void A_match_played_out_reports_results_and_announces_the_winner()
    {
        // Ann hosts alone with a one-wisp fleet and never sends input. Her only opponent is a hard
        // bot.
        Say(1, new Msg("hello") { Name = "Ann" });
        Say(1, new Msg("settings") { Settings = new MatchSettings { Budget = 11, MaxFleet = 1 } });
        Say(1, new Msg("addBot") { Level = "hard" });
        Say(1, new Msg("fleet") { Ships = ["wisp"] });
        Say(1, new Msg("start"));
        // About one seed in a hundred leaves the idle pilot and the bot drifting side by side at
        // top speed; the host then ends that match and starts another.
        for (int round = 0; round < 3; round++)
        {
            // Each round waits up to 600 simulated seconds, that is 14 400 ticks of 1/24 s.
            for (int i = 0; i < 24 * 600 && _wire.Last(1, "over") == null; i++) Tick(1000.0 / 24);
            if (_wire.Last(1, "over") != null) break;
            Say(1, new Msg("end"));
            // Clearing the Wire makes the next "over" lookup see only the new match.
            _wire.Clear();
            Say(1, new Msg("start"));
        }
        var results = _wire.Last(1, "over")!.Results!;
        Assert.False(results.Aborted);
        // Player 1, the bot, wins with one kill: Ann's only ship.
        Assert.Equal(1, results.Winner);
        Assert.Equal((false, true), (results.Players[0].Alive, results.Players[1].Alive));
        Assert.Equal(1, results.Players[1].Kills);
        Assert.Contains("Vex wins!", _wire.Chat(1));
        Assert.Equal(1, _wire.Room(1).LastResults!.Winner);
    }

    [Fact]
    public void A_dropped_pilot_flies_on_autopilot_until_a_hello_with_its_token_takes_the_seat_back()
    {
        Seat();
        Say(2, new Msg("ready") { V = 1 });
        Say(1, new Msg("start"));
        Tick(2000);
        // Her seat stays in the match, flown by autopilot, and is marked not connected.
        _room.OnDisconnect(2);
        Assert.Contains("Bob lost connection — autopilot engaged.", _wire.Chat(1));
        Assert.False(_wire.Room(1).Slots[1].Connected);
        // Input from the dropped peer is ignored; the frame check at the end shows only peer 7's
        // buttons reach seat 1.
        Say(2, new Msg("in") { F = 999, B = Buttons.Weapon });   // the old peer is gone

        // A new peer with Bob's token gets Bob's seat id, a start mid-match at seat 1, and a
        // snapshot to catch up from.
        Say(7, new Msg("hello") { Token = "bob-token-0123456789" });
        Assert.Equal(_wire.Last(1, "room")!.Room!.Slots[1].Id, _wire.Last(7, "welcome")!.Id);
        Assert.Equal(1, _wire.Last(7, "start")!.You);
        Assert.True(_wire.Last(7, "start")!.Frame > 0);
        Assert.NotNull(_wire.Last(7, "snap"));
        Assert.Contains("Bob reconnected.", _wire.Chat(1));

        int next = _wire.Last(1, "fr")!.Fr!.F + 1;
        Say(7, new Msg("in") { F = next, B = Buttons.Special | Buttons.Left });
        Tick(1000.0 / 24);
        Assert.Equal(Buttons.Special | Buttons.Left, _wire.Last(7, "fr")!.Fr!.Bits[1]);
    }
}
