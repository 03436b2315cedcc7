using Lanretia.Core.Sim;

namespace Lanretia.Core.Net;

/// <summary>Per-peer client view of a match. Owns the confirmed state, the local
/// prediction (confirmed + buffered local inputs + lastInput for remote), and a
/// clean event log the renderer/audio can consume.</summary>
public sealed class ClientMatch {
    // Target the local input to arrive (youFrame) at confirmed+TargetMargin.
    const int TargetMargin = 2;
    const int MaxPredict = 40; // never run this many frames beyond confirmed
    readonly Action<Msg> _send;
    readonly Func<double> _rttMs;
    readonly Func<int> _sampleInput;
    readonly SortedDictionary<int, int> _local = new(); // frame → bits
    readonly int[] _remote;
    int _lastLocal;
    double _acc;            // ms accumulated toward the next local frame
    double _rate = 1.0;
    bool _dirty = true;
    int _lastEventFrame;    // frames ≤ this already have events in the log
    double _resyncAt = double.MinValue;
    readonly List<GameEvent> _pendingEvents = [];

    public int Me { get; }
    public RosterEntry[] Roster { get; }
    public SimState Confirmed { get; private set; } = null!;
    public SimState Display { get; private set; } = null!;

    public int ConfirmedFrame => Confirmed.Frame;
    public int PlayerCount => Roster.Length;
    public int? PredictedFrame { get; private set; }
    public int PredictedFrames => (PredictedFrame ?? 0) - ConfirmedFrame;
    /// <summary>Progress into the displayed predicted frame, 0..1, for smoothing.</summary>
    public double Alpha => Math.Min(1.0, _acc / Mechanics.FrameMs);
    public bool AwaitingSnapshot { get; private set; }
    public int Desyncs { get; private set; }
    public int? LastMargin { get; private set; }

    public ClientMatch(Msg start, Action<Msg> send, Func<double> rttMs, Func<int> sampleInput) {
        _send = send;
        _rttMs = rttMs;
        _sampleInput = sampleInput;
        Me = start.You ?? 0;
        Roster = start.Roster ?? [];
        Confirmed = Simulation.CreateState(start.Settings ?? new(), Roster, start.Seed ?? 1);
        Display = Confirmed;
        _remote = new int[Roster.Length];
        AwaitingSnapshot = (start.Frame ?? 0) > 0;
    }

    public bool Handle(Msg m, double nowMs) {
        switch (m.T) {
            case "fr": if (m.Fr != null) OnFrame(m.Fr, nowMs); return true;
            case "snap": if (m.State != null) OnSnap(m.State); return true;
            case "sync": OnSync(m.M); return true;
        }
        return false;
    }

    void OnFrame(FrameRecord fr, double nowMs) {
        if (AwaitingSnapshot) return;
        // A frame from the past is dropped; a gap ahead means frames were missed, so only a
        // snapshot can recover.
        if (fr.F != ConfirmedFrame + 1) { if (fr.F > ConfirmedFrame + 1) RequestResync(nowMs); return; }
        var ins = fr.ToInputs(PlayerCount);
        for (int i = 0; i < PlayerCount; i++) _remote[i] = ins[i].Bits;
        Simulation.Step(Confirmed, ins);
        // A confirmed frame past the last logged one (confirmation outpaced the prediction) logs
        // its events here, since Step keeps only the latest frame's events.
        if (fr.F > _lastEventFrame) { _pendingEvents.AddRange(Confirmed.Events); _lastEventFrame = fr.F; }
        // The host attaches a hash only every few frames; any mismatch counts as a desync and asks
        // for a fresh snapshot.
        if (fr.H is { } h && Simulation.Hash(Confirmed) != h) { Desyncs++; RequestResync(nowMs); }
        // With no prediction yet, or a prediction that fell behind confirmed, restart it one round
        // trip plus two frames ahead.
        if (PredictedFrame == null || PredictedFrame < ConfirmedFrame) PredictedFrame = ConfirmedFrame + LeadFrames();
        _dirty = true;
    }

    void OnSnap(SimState state) {
        Confirmed = state;
        AwaitingSnapshot = false;
        for (int i = 0; i < PlayerCount && i < state.Players.Count; i++) _remote[i] = state.Players[i].LastInput;
        // Events up to the new tip count as already logged, so a snapshot never replays old sounds
        // or effects.
        PredictedFrame = ConfirmedFrame + LeadFrames(); _lastEventFrame = PredictedFrame.Value;
        _dirty = true;
    }

    void OnSync(int? margin) {
        if (margin is not { } m || PredictedFrame is not { } p) return;
        LastMargin = m;
        // Margin is the host's reported offset for our input: below 1 speeds up to send earlier,
        // above 3 slows down.
        if (m < -3) {
            // The local inputs arrive well behind the host. Jump the predicted
            // frame forward onto TargetMargin, repeating the last key for the
            // skipped frames.
            int shift = TargetMargin - m;
            for (int f = 1; f <= shift; f++) _local[p + f] = _lastLocal;
            PredictedFrame = p + shift;
            _rate = 1.0;
        } else if (m < 1) _rate = 1.08;
        else if (m > 5) _rate = 0.90;
        else if (m > 3) _rate = 0.96;
        else _rate = 1.0;
    }

    void RequestResync(double nowMs) {
        // Resync requests are throttled to one per second, so a burst of bad frames sends one
        // request.
        if (nowMs - _resyncAt < 1000) return;
        _resyncAt = nowMs;
        AwaitingSnapshot = true;
        _send(new Msg("resync"));
    }

    /// <summary>
    /// For example, 100 ms RTT at about 41.7 ms per frame gives ceil(2.4) + 2 = 5 frames of lead.
    /// </summary>
    int LeadFrames() => (int)Math.Ceiling(_rttMs() / Mechanics.FrameMs) + 2;

    /// <summary>Advances the predicted frame and confirms finished ones.</summary>
    public void Update(double dtMs) {
        if (PredictedFrame is not { } p || AwaitingSnapshot) return;
        // The step is capped at 250 ms, so a stalled tab does not catch up in one huge burst.
        _acc += Math.Min(dtMs, 250) * _rate;
        while (_acc >= Mechanics.FrameMs) {
            _acc -= Mechanics.FrameMs;
            // At the prediction cap the leftover time is dropped rather than saved, so there is no
            // backlog burst once frames confirm.
            if (p - ConfirmedFrame >= MaxPredict) { _acc = 0; break; }
            p++;
            int bits = _sampleInput();
            _lastLocal = bits;
            _local[p] = bits;
            _send(new Msg("in") { F = p, B = bits });
            _dirty = true;
        }
        PredictedFrame = p;
        while (_local.Count > 0 && _local.First().Key <= ConfirmedFrame) _local.Remove(_local.First().Key);
    }

    /// <summary>Re-simulates the predicted state from confirmed + buffered inputs.</summary>
    public void Predict() {
        if (!_dirty || PredictedFrame is not { } p) return;
        _dirty = false;
        var s = Confirmed.Clone();
        var ins = new FrameInput[PlayerCount];
        for (int f = ConfirmedFrame + 1; f <= p; f++) {
            for (int i = 0; i < PlayerCount; i++)
                ins[i] = new FrameInput(i == Me ? _local.TryGetValue(f, out var b) ? b : _lastLocal : _remote[i]);
            Simulation.Step(s, ins);
            // Only frames beyond the last logged one add events; earlier predicted frames were
            // already reported once.
            if (f > _lastEventFrame) _pendingEvents.AddRange(s.Events);
        }
        if (p > _lastEventFrame) {
            // Confirmed frames that passed the previous prediction tip were logged in OnFrame.
            _lastEventFrame = p;
        }
        Display = s;
    }

    /// <summary>Events produced since the last call, for audio/renderer. Predicted
    /// events carry approximate frame numbers; the cosmetic VM keys off coords.</summary>
    public List<GameEvent> TakeEvents() {
        var evs = new List<GameEvent>(_pendingEvents);
        _pendingEvents.Clear();
        return evs;
    }

    /// <summary>Typed selection is rare enough to send the moment it happens.</summary>
    public void SelectShip(int slot) => _send(new Msg("sel") { Sel = slot });
}
