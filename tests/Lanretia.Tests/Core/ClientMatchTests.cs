/*
 * Drives a ClientMatch with frame records from a real MatchHost and checks confirmation,
 * prediction, resync requests, pacing from sync margins and event delivery. Each test feeds host
 * ticks through Feed, advances the client's clock with Update and reads what the client sent from
 * _sent. The key callback always reports Thrust, and the other callback is fixed at 100, the round
 * trip the first test counts on.
 */
using Lanretia.Core.Net;
using Lanretia.Core.Sim;
using Xunit;

namespace Lanretia.Tests.Core;

/// <summary>A client fed by a real MatchHost, as a session would feed it.</summary>
public class ClientMatchTests
{
    private readonly MatchHost _host = new(Arena.Empty,
        [new RosterEntry { Name = "Me", Fleet = ["kestrel"] }, new RosterEntry { Name = "Bot", Team = 1, Fleet = ["wisp"], Bot = "normal" }], 9);
    private readonly List<Msg> _sent = [];
    private int _keys = Buttons.Thrust;
    private readonly ClientMatch _client;

    /// <summary>
    /// The start message copies the host's seed and roster and seats the client as player 0, so
    /// both sides build the same match.
    /// </summary>
    public ClientMatchTests() => _client = new ClientMatch(
        new Msg("start") { Seed = 9, Settings = Arena.Empty, Roster = _host.State.Players.Select(p => new RosterEntry { Name = p.Name, Team = p.Team, Fleet = p.Fleet }).ToArray(), You = 0, Frame = 0 },
        _sent.Add, () => 100, () => _keys);

    private FrameRecord Feed(double now = 0)
    {
        var r = _host.Tick();
        _client.Handle(new Msg("fr") { Fr = r }, now);
        return r;
    }

    [Fact]
    public void Frames_confirm_in_order_and_local_keys_are_sent_and_predicted()
    {
        for (int i = 0; i < 20; i++) Feed();
        Assert.Equal(20, _client.ConfirmedFrame);
        int p = _client.PredictedFrame!.Value;
        Assert.InRange(p - _client.ConfirmedFrame, 1, 5);          // 100 ms round trip: 3 frames ahead, plus 2
        // 1000 / 24 * 3 + 1 is 126 ms, just over three frame periods, so exactly three more frames
        // are predicted and three input messages go out.
        _client.Update(1000.0 / 24 * 3 + 1);
        Assert.Equal(p + 3, _client.PredictedFrame);
        Assert.Equal([p + 1, p + 2, p + 3], _sent.Where(m => m.T == "in").Select(m => m.F!.Value));
        Assert.All(_sent, m => Assert.Equal(Buttons.Thrust, m.B));
        _client.Predict();
        Assert.Equal(p + 3, _client.Display.Frame);
        Assert.Equal(20, _client.Confirmed.Frame);
        Assert.True(_client.Display.Players[0].LastInput == Buttons.Thrust);
        // The display runs at least three thrusting frames past frame 20, and its hash differs
        // from the confirmed state's.
        Assert.NotEqual(Simulation.Hash(_client.Confirmed), Simulation.Hash(_client.Display));
    }

    [Fact]
    public void A_gap_or_a_bad_hash_asks_for_one_resync_a_second_and_a_snapshot_recovers()
    {
        Feed();
        _host.Tick();                                  // frame 2 is lost
        Feed(0);
        // Frame 3 arrived straight after frame 1, and that gap alone puts the client into waiting
        // for a snapshot.
        Assert.True(_client.AwaitingSnapshot);
        Feed(500);
        // Feeds at 0 and 500 ms, less than a second apart, give a single resync request between
        // them.
        Assert.Single(_sent, m => m.T == "resync");
        _client.Handle(new Msg("snap") { State = _host.State.Clone() }, 600);
        Assert.False(_client.AwaitingSnapshot);
        Assert.Equal(_host.Frame, _client.ConfirmedFrame);
        while (_host.Frame % MatchHost.HashEvery != MatchHost.HashEvery - 1) Feed(700);
        var r = _host.Tick();
        r.H = r.H!.Value + 1;
        // At 2000 ms, over a second after the first request, the wrong hash counts one desync and
        // sends a second resync.
        _client.Handle(new Msg("fr") { Fr = r }, 2000);
        Assert.Equal(1, _client.Desyncs);
        Assert.Equal(2, _sent.Count(m => m.T == "resync"));
    }

    [Fact]
    public void Sync_margins_set_the_pace()
    {
        Feed();
        // Sends a sync margin, runs eight 250 ms updates (two seconds) and returns how many frames
        // the prediction advanced.
        int Frames(int margin)
        {
            int before = _client.PredictedFrame!.Value;
            _client.Handle(new Msg("sync") { M = margin }, 0);
            for (int i = 0; i < 8; i++)
            {
                _client.Update(250);
                while (_client.ConfirmedFrame < _client.PredictedFrame - 2) Feed();  // confirmed keeps up, clear of the prediction cap
            }
            return _client.PredictedFrame!.Value - before;
        }
        int steady = Frames(2);
        Assert.InRange(steady, 47, 49);                    // two seconds at 24 a second
        Assert.True(Frames(0) > steady);                   // behind: 8% faster
        Assert.True(Frames(4) < steady);                   // a little ahead: 4% slower
        Assert.True(Frames(6) < Frames(4));                // well ahead: 10% slower
        Assert.InRange(Frames(-5) - steady, 6, 8);         // far behind: 7 frames on at once
    }

    [Fact]
    public void Events_are_taken_once()
    {
        var all = new List<GameEvent>();
        for (int i = 0; i < 30; i++)
        {
            Feed();
            _client.Update(1000.0 / 24);
            _client.Predict();
            all.AddRange(_client.TakeEvents());
        }
        Assert.Equal(2, all.Count(e => e.T == Ev.Arrive));
        Assert.Empty(_client.TakeEvents());
    }
}
