/*
 * Presents a simulation state on screen with Godot nodes. Each frame Render stores the state,
 * player index and interpolation fraction, then rebuilds the ship lookup. It then updates the
 * camera, matches ship, rock and planet nodes to the elements present, turns game events into
 * particles, kill-feed lines and sounds, and ages the particles, in that order, before asking the
 * layers and HUD to redraw. Sim coordinates are divided by 32 and placed at the copy nearest the
 * camera, so the world repeats on both axes. Reset discards all per-match nodes and data, and the
 * child layers and HUD receive a back-reference to this view in _Ready.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Lanretia.Core.Sim;
using Lanretia.Game.Art;
using Lanretia.Game.Audio;

namespace Lanretia.Game.Battle;

/// <summary>
/// The Godot-side battle renderer: owns the camera, the star/planet/rock/ship/shot/FX nodes and the
/// HUD, and presents a SimState to the screen. Everything lives in world coords; the world wraps
/// on both axes.
/// </summary>
public partial class BattleView : Node2D
{
    /// <summary>
    /// BaseViewH is the smallest world height the camera shows. MaxViewH, multiplied by the arena
    /// setting, caps it from above in UpdateCamera.
    /// </summary>
    public const float BaseViewH = 960f;
    public const float MaxViewH = 3840f;

    public SimState S { get; private set; } = new();
    public bool ShowWell = true;
    public Sfx? Sfx;
    /// <summary>
    /// When true, the camera jumps between StepLevels instead of easing smoothly toward the needed
    /// height.
    /// </summary>
    public bool StepZoom;
    public bool ShowHitbox;
    public string Stats = "";
    public int Me { get; private set; }
    /// <summary>
    /// Fraction of a sim tick; positions are extrapolated as position plus velocity times Alpha
    /// before the divide by 32.
    /// </summary>
    public float Alpha { get; private set; }
    public Vector2 Cam { get; private set; }
    public float ViewH { get; private set; } = BaseViewH;
    public float Zoom { get; private set; } = 1f;
    public float HudWidth { get; private set; }
    public float Time { get; private set; }
    /// <summary>
    /// Yields -1 when Me is outside the player list, so no real team matches it.
    /// </summary>
    public int MyTeam => Me >= 0 && Me < S.Players.Count ? S.Players[Me].Team : -1;
    public Hud Hud { get; } = new();

    private readonly Camera2D _camera = new();
    private readonly System.Random _rng = new();
    private bool _camInit;
    /// <summary>
    /// Shake amplitude in screen pixels; booms near the view raise it and UpdateCamera decays it
    /// every frame.
    /// </summary>
    private float _shake;

    private readonly Starfield _stars = new();
    private readonly Node2D _planetLayer = new(), _rockLayer = new(), _shipLayer = new();
    private readonly ShotLayer _shots = new();
    private readonly FxLayer _fxIon = new(FxLayer.Mode.Ion), _fxSmoke = new(FxLayer.Mode.Smoke), _fxOver = new(FxLayer.Mode.Over);
    private readonly Dictionary<int, ShipView> _shipViews = new();
    private readonly Dictionary<int, RockView> _rockViews = new();
    private PlanetView? _planet;
    public Dictionary<int, Element> ShipsById { get; } = new();
    public List<Particle> Particles { get; } = new();
    /// <summary>
    /// Each entry is stamped with engine ticks in milliseconds. AddKill keeps only the newest five.
    /// </summary>
    public List<(ulong At, (string Text, Color Color)[] Parts)> Feed { get; } = new();   // kill feed

    // ---------------------------------------------------------------- setup
    public override void _Ready()
    {
        AddChild(_camera);
        _camera.MakeCurrent();
        // Godot draws children in tree order, so this list fixes layering: stars at the back,
        // ships and the overlay effects on top.
        foreach (var n in new Node2D[] { _stars, _planetLayer, _fxIon, _fxSmoke, _rockLayer, _shots,
                                         _shipLayer, _fxOver })
            AddChild(n);
        // A CanvasLayer is not moved or scaled by the Camera2D, so the HUD stays fixed on screen.
        var hudLayer = new CanvasLayer { Layer = 1 };
        AddChild(hudLayer);
        hudLayer.AddChild(Hud);
        _stars.V = _shots.V = _fxIon.V = _fxSmoke.V = _fxOver.V = Hud.V = this;
    }

    /// <summary>Rebuild the view for a fresh sim (new match): drop everything and re-create it on
    /// the next sync.</summary>
    public void Reset(SimState s, int seed)
    {
        S = s;
        _stars.Build(s, seed);
        Particles.Clear();
        Feed.Clear();
        // QueueFree deletes at the end of the frame. Clearing the dictionaries makes SyncViews
        // build fresh nodes on the next render.
        foreach (var v in _shipViews.Values) v.QueueFree();
        foreach (var v in _rockViews.Values) v.QueueFree();
        _shipViews.Clear(); _rockViews.Clear();
        _planet?.QueueFree(); _planet = null;
        // The next UpdateCamera snaps to the target instead of easing from the old match's
        // position.
        _camInit = false;
    }

    // ---------------------------------------------------------------- frame
    /// Wrapped offsets for the tiled torus.
    private static float WrapDelta(float d, float size)
    {
        // C# % keeps the sign of d, so both ends are folded. With size 1000: d=700 becomes -300,
        // and d=-1700 becomes -700 and then 300.
        d %= size;
        if (d > size / 2) d -= size; else if (d < -size / 2) d += size;
        return d;
    }
    /// <summary>
    /// Returns the copy of a point nearest the camera. With W=1000, Cam.X=950 and x=20, the delta
    /// -930 wraps to 70, so the result is 1020, just right of the camera.
    /// </summary>
    public Vector2 Place(float x, float y) =>
        new(Cam.X + WrapDelta(x - Cam.X, S.W), Cam.Y + WrapDelta(y - Cam.Y, S.H));   // world px → world to draw (near cam)

    /// <summary>
    /// Element fields are in 1/32 units, and velocity is scaled by Alpha to interpolate between sim
    /// ticks.
    /// </summary>
    public Vector2 PlaceOf(Element e) => Place((e.X + e.Vx * Alpha) / 32f, (e.Y + e.Vy * Alpha) / 32f);

    /// World extent that covers px screen pixels (for constant on-screen sizes and line widths).
    public float Scr(float px) => px / Zoom;

    /// <summary>
    /// Uses the camera node's real position, which includes the HUD offset and shake, so the result
    /// matches what is drawn.
    /// </summary>
    public Vector2 ToScreen(Vector2 world) => (world - _camera.GlobalPosition) * Zoom + GetViewportRect().Size / 2f;

    /// True when a wrapped world point is roughly within view of the camera.
    public bool Near(float x, float y) => Mathf.Abs(WrapDelta(x - Cam.X, S.W)) < ViewH * 0.6f * ViewAspect &&
                                          Mathf.Abs(WrapDelta(y - Cam.Y, S.H)) < ViewH * 0.6f;

    /// <summary>
    /// Aspect of the area beside the HUD column. Max(1, …) avoids dividing by zero for an empty
    /// viewport.
    /// </summary>
    private float ViewAspect { get { var size = GetViewportRect().Size; return (size.X - HudWidth) / Mathf.Max(1, size.Y); } }

    /// Everything the sim renderer does per Godot frame.
    public void Render(SimState s, int me, float alpha, List<GameEvent> events, float dt)
    {
        S = s; Me = me; Alpha = alpha; Time += dt;
        ShipsById.Clear();
        // Rebuilt every frame before the camera, seek particles and Vis read it, so ships that are
        // gone from the sim are dropped.
        foreach (var e in s.Elements) if (e.K == Kind.Ship) ShipsById[e.Id] = e;
        // Below 700 px of width the HUD column takes no space in the camera maths.
        HudWidth = GetViewportRect().Size.X < 700 ? 0 : Hud.ColumnWidth;

        // The camera runs first so Cam and ViewH are current for event sound gating and for Near.
        UpdateCamera(dt);
        SyncViews();
        HandleEvents(events);
        UpdateParticles(dt);
        foreach (CanvasItem ci in new CanvasItem[] { _stars, _shots, _fxIon, _fxSmoke, _fxOver, Hud }) ci.QueueRedraw();
    }

    // ---------------------------------------------------------------- camera
    private static readonly float[] StepLevels = { 960, 1920, 3840 };                  // discrete zoom steps

    private void UpdateCamera(float dt)
    {
        var s = S;
        float worldW = s.W, worldH = s.H;
        var vp = GetViewportRect().Size;
        float viewAspect = (vp.X - HudWidth) / Mathf.Max(1, vp.Y);
        // Null when Me is not a valid player index, as when spectating.
        var me = Me >= 0 && Me < s.Players.Count ? s.Players[Me] : null;

        // who's visible-ish: my ship, else my warp-in, else any ship (e.g. spectating), else centre.
        (Vector2 pos, bool cloaked, int team)? my = me != null ? Vis(me) : null;
        // Fallback: the first player with a ship or a warp-in point.
        my ??= s.Players.Select(Vis).FirstOrDefault(x => x != null);
        Vector2 myPos = my?.pos ?? new(worldW / 2f, worldH / 2f);

        Vector2? best = null;
        float bestD = float.MaxValue;
        int myTeam = MyTeam;
        // True if any player on another team is still in. When none are, teammates may become the
        // framing target.
        bool anyEnemyShip = s.Players.Any(q => q.Team != myTeam && q.Status != PlayerStatus.Out);
        foreach (var p in s.Players)
        {
            if (me != null && p.Idx == me.Idx) continue;
            // With enemies present, only enemy players are considered.
            if (me != null && p.Team == myTeam && anyEnemyShip) continue;     // others: only enemies lock
            var v = Vis(p);
            // Cloaked ships on other teams are ignored; cloaked teammates still count.
            if (v == null || (v.Value.cloaked && v.Value.team != myTeam)) continue;   // don't home in on cloakers
            // Skips a player at exactly the framed position, e.g. the fallback player itself when
            // spectating.
            if (v.Value.pos == myPos) continue;
            var d = new Vector2(WrapDelta(v.Value.pos.X - myPos.X, worldW), WrapDelta(v.Value.pos.Y - myPos.Y, worldH));
            // best stores the wrapped offset from myPos, not an absolute position.
            if (d.LengthSquared() < bestD) { bestD = d.LengthSquared(); best = d; }
        }
        // need: the view height that fits me and the nearest target.
        var center = myPos; float need = BaseViewH;
        if (best is { } b)
        {   center += b / 2f;                                              // midpoint to the target, measured from me
            // Adds a 520-unit margin on each axis. For b=(800,300) and aspect 1.5: max(820,
            // 1320/1.5=880) = 880.
            need = Mathf.Max(Mathf.Abs(b.Y) + 520, (Mathf.Abs(b.X) + 520) / viewAspect);
        }
        float cap = MaxViewH * (float)s.Cfg.Arena;
        // Limits the view to 98% of the world on each axis, so it never spans a full wrap and
        // shows the same area twice.
        float max = Mathf.Min(cap, Mathf.Min(worldH * 0.98f, worldW * 0.98f / viewAspect));
        // If max falls below BaseViewH, the upper bound becomes BaseViewH and the base view wins.
        need = Mathf.Clamp(need, BaseViewH, Mathf.Max(BaseViewH, max));               // at least the base view, at most the cap

        // zoom step: jump to the first level at/above what we need, capped.
        float s0 = need;
        if (StepZoom)
        {   s0 = Mathf.Min(StepLevels.FirstOrDefault(l => l >= need * 0.999f, StepLevels[2]), max);
            // Hysteresis: already zoomed out at 1920 with need=900, s0 would be 960, but 900 >
            // 816, so 1920 is kept.
            if (s0 < ViewH && need > s0 * 0.85f) s0 = ViewH;          // close to needing more: keep the current level rather than teeter
        }

        if (!_camInit) { Cam = center; ViewH = s0; _camInit = true; }
        else
        {
            // Frame-rate-independent smoothing; at dt=1/60, k is about 0.139 of the remaining
            // distance per frame.
            float k = 1 - Mathf.Exp(-dt * 9);                          // pan follows a moved player
            // The double modulo keeps Cam inside [0, W) and [0, H) even when the step is negative.
            Cam = new(((Cam.X + WrapDelta(center.X - Cam.X, worldW) * k) % worldW + worldW) % worldW,
                  ((Cam.Y + WrapDelta(center.Y - Cam.Y, worldH) * k) % worldH + worldH) % worldH);
            ViewH = StepZoom ? s0 : ViewH + (s0 - ViewH) * (1 - Mathf.Exp(-dt * 3.5f));   // zoom eases to that height (steps, or a smooth approach)
        }
        // Screen pixels per world unit; ViewH world units fill the viewport height.
        Zoom = vp.Y / ViewH;
        _shake *= Mathf.Exp(-dt * 8);
        // Dividing by Zoom keeps the shake the same size in screen pixels at any zoom.
        var shake = new Vector2((float)(_rng.NextDouble() - 0.5), (float)(_rng.NextDouble() - 0.5)) * _shake / Zoom;
        _camera.Zoom = new Vector2(Zoom, Zoom);
        // Puts Cam at screen x = (viewport width − HudWidth)/2, the middle of the area left of
        // that width.
        _camera.Position = Cam + new Vector2(HudWidth / 2f / Zoom, 0) + shake;   // keep center of view free of the HUD

        // a player's presence: its ship, else its warp-in point while arriving.
        (Vector2 pos, bool cloaked, int team)? Vis(Player p)
        {
            // A live ship gives its interpolated position and cloak state.
            if (p.ShipId != 0 && ShipsById.TryGetValue(p.ShipId, out var ship))
                return (new Vector2((ship.X + ship.Vx * Alpha) / 32f, (ship.Y + ship.Vy * Alpha) / 32f), ship.Cloaked, p.Team);
            // A warping player uses the fixed warp-in point, never extrapolated and never treated
            // as cloaked.
            if (p.Status == PlayerStatus.Warp && p.Warp != null)
                return (new Vector2(p.Warp.X / 32f, p.Warp.Y / 32f), false, p.Team);
            return null;
        }
    }

    // ---------------------------------------------------------------- view sync
    private void SyncViews()
    {
        var seenShips = new HashSet<int>();
        var seenRocks = new HashSet<int>();
        foreach (var e in S.Elements)
        {
            switch (e.K)
            {
                case Kind.Ship:
                    seenShips.Add(e.Id);
                    // Nodes are created the first time an id appears and reused afterwards.
                    if (!_shipViews.TryGetValue(e.Id, out var sv)) { sv = new ShipView { V = this }; _shipLayer.AddChild(sv); _shipViews[e.Id] = sv; }
                    sv.Sync(e);
                    break;
                case Kind.Asteroid:
                    seenRocks.Add(e.Id);
                    if (!_rockViews.TryGetValue(e.Id, out var rv)) { rv = new RockView(); _rockLayer.AddChild(rv); _rockViews[e.Id] = rv; }
                    rv.Sync(this, e);
                    break;
                case Kind.Planet:
                    // One PlanetView is reused for every Planet element. It is freed only by
                    // Reset, never pruned here.
                    if (_planet == null) { _planet = new PlanetView { V = this }; _planetLayer.AddChild(_planet); }
                    _planet.Sync(e);
                    break;
            }
        }
        // prune views of removed elements
        foreach (var id in _shipViews.Keys.Where(k => !seenShips.Contains(k)).ToList()) { _shipViews[id].QueueFree(); _shipViews.Remove(id); }
        // ToList copies the stale keys first, because removing from a dictionary while enumerating
        // it throws.
        foreach (var id in _rockViews.Keys.Where(k => !seenRocks.Contains(k)).ToList()) { _rockViews[id].QueueFree(); _rockViews.Remove(id); }
    }

    // ---------------------------------------------------------------- particles & fx
    private float Rnd() => (float)_rng.NextDouble();
    /// <summary>
    /// Hard cap of 1400 live particles; anything beyond it is silently dropped.
    /// </summary>
    private void Add(Particle p) { if (Particles.Count < 1400) Particles.Add(p); }

    private void Sparks(Vector2 at, int n, Color color, float speed, float life, float size = 2f)
    {
        for (int i = 0; i < n; i++)
        {
            // Each spark gets a random direction, 30–100% of the given speed, and 50–100% of the
            // given life.
            float a = Rnd() * Mathf.Tau, sp = speed * (0.3f + Rnd() * 0.7f);
            Add(new Particle { Kind = PKind.Spark, Pos = at, Vel = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * sp,
                Life = life * (0.5f + Rnd() * 0.5f), Max = life, Size = size, Color = color, Drag = 2.5f });
        }
    }
    private void Ring(Vector2 at, float r0, float r1, float life, Color color, float width = 2f) =>
        Add(new Particle { Kind = PKind.Ring, Pos = at, Life = life, Max = life, R0 = r0, R1 = r1, Color = color, Width = width });

    private void HandleEvents(List<GameEvent> events)
    {
        foreach (var ev in events)
        {
            // Event coordinates are in sim units and are divided by 32 like element positions.
            var at = new Vector2(ev.X / 32f, ev.Y / 32f);
            string? sound = null;
            float vol = 1f;
            switch (ev.T)
            {
                case Ev.Ion:
                    Add(new Particle { Kind = PKind.Ion, Pos = at, Life = 0.5f, Max = 0.5f, Size = 2 });
                    break;
                case Ev.Blast:
                {
                    // Size is clamped to at least 1. At size 1 the ring grows to radius 30 over
                    // 0.33 s at width 2.5, with 10 sparks.
                    var color = Palette.LookColor(ev.C); int size = Math.Max(1, ev.Size);
                    Ring(at, 4, 14 + size * 16, 0.25f + size * 0.08f, color, 1.5f + size);
                    Sparks(at, 5 + size * 5, color, 90 + size * 60, 0.35f + size * 0.1f);
                    // Sizes 2 and up play the larger sound.
                    sound = size >= 2 ? "bigblast" : "blast"; vol = 0.8f;
                    break;
                }
                case Ev.Hit:
                    // More damage gives more sparks; for example 3 damage gives 10.
                    Sparks(at, 4 + ev.Dmg * 2, Palette.Player(ev.P), 140, 0.35f);
                    sound = "hit";
                    break;
                case Ev.Boom:
                {
                    var color = Palette.Player(ev.P);
                    Ring(at, 10, 420, 0.9f, Color.FromHtml("#ffe0a0"), 5);
                    Ring(at, 5, 220, 0.6f, color, 3);
                    Sparks(at, 60, Color.FromHtml("#ffd070"), 520, 1.2f, 3);
                    Sparks(at, 30, color, 380, 1.6f, 2.5f);
                    for (int i = 0; i < 26; i++)
                    {
                        float a = Rnd() * Mathf.Tau, sp = 30 + Rnd() * 120;
                        Add(new Particle { Kind = PKind.Smoke, Pos = at, Vel = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * sp,
                            Life = 1.4f + Rnd(), Max = 2.4f, Size = 14 + Rnd() * 24, Drag = 1.2f });
                    }
                    for (int i = 0; i < 10; i++)
                    {
                        float a = Rnd() * Mathf.Tau, sp = 60 + Rnd() * 200;
                        Add(new Particle { Kind = PKind.Debris, Pos = at, Vel = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * sp,
                            Life = 2.5f, Max = 2.5f, Len = 6 + Rnd() * 14, Rot = Rnd() * Mathf.Tau, Spin = (Rnd() - 0.5f) * 12,
                            Color = color, Drag = 0.4f });
                    }
                    // Shake is raised only for booms roughly in view, and never lowered here.
                    if (Near(at.X, at.Y)) _shake = Math.Max(_shake, 10);
                    sound = "boom";
                    break;
                }
                case Ev.Rubble:
                    Sparks(at, 10, Color.FromHtml("#b09878"), 120, 0.8f, 2.5f);
                    sound = "blast"; vol = 0.5f;
                    break;
                case Ev.Wave:
                    Ring(at, 20, ev.R, 0.4f, Color.FromHtml("#7ff8ff"), 4);
                    Ring(at, 10, ev.R * 0.7f, 0.3f, Colors.White, 2);
                    sound = "wave";
                    break;
                case Ev.Blink:
                {
                    var to = new Vector2(ev.X1 / 32f, ev.Y1 / 32f);
                    Add(new Particle { Kind = PKind.Line, Pos = at, To = to, Life = 0.35f, Max = 0.35f, Color = Color.FromHtml("#ffc0f0") });
                    Ring(at, 4, 60, 0.3f, Color.FromHtml("#ffc0f0"), 2);
                    Ring(to, 60, 4, 0.3f, Colors.White, 2);
                    sound = "blink";
                    break;
                }
                case Ev.Burn:
                {
                    // F selects one of 16 directions at π/8 steps, offset by π/2; F=0 points along
                    // +y.
                    float dirAngle = ev.F * Mathf.Pi / 8f + Mathf.Pi / 2;
                    for (int i = 0; i < 16; i++)
                    {
                        // Each particle deviates by up to ±0.3 rad from that direction.
                        float sp = 150 + Rnd() * 250, spread = (Rnd() - 0.5f) * 0.6f;
                        Add(new Particle { Kind = PKind.Ion, Pos = at, Vel = new Vector2(Mathf.Cos(dirAngle + spread), Mathf.Sin(dirAngle + spread)) * sp,
                            Life = 0.5f, Max = 0.5f, Size = 3 });
                    }
                    sound = "burn";
                    break;
                }
                case Ev.Leech:
                    for (int i = 0; i < 8; i++)
                    {
                        float a = Rnd() * Mathf.Tau;
                        // Seek particles carry ev.To as the ship id they home in on in
                        // UpdateParticles.
                        Add(new Particle { Kind = PKind.Seek, Pos = at, Vel = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 120,
                            Life = 1.2f, Max = 1.2f, Size = 3, Color = Color.FromHtml("#7dff8a"), Target = ev.To });
                    }
                    sound = "leech";
                    break;
                case Ev.Cloak:
                    // Cloaking on shrinks the ring from 50 to 6; cloaking off grows it from 10 to
                    // 60.
                    Ring(at, ev.On ? 50 : 10, ev.On ? 6 : 60, 0.35f, Color.FromHtml("#c0a0ff"), 1.5f);
                    sound = "cloak";
                    break;
                case Ev.Arrive:
                    Ring(at, 6, 120, 0.4f, Palette.Player(ev.P), 3);
                    Sparks(at, 14, Colors.White, 200, 0.4f, 2);
                    sound = "arrive";
                    break;
                case Ev.Bump:
                    Sparks(at, 6, Colors.White, 90, 0.25f, 1.5f);
                    sound = "bump"; vol = 0.6f;
                    break;
                case Ev.Snd:
                    // Plays the named sound with no visual effect.
                    sound = ev.Name;
                    break;
                case Ev.Kill:
                    AddKill(ev);
                    break;
            }
            if (sound != null && Sfx != null)
            {
                // gate by distance in *world* pixels (not screen), so far-off blasts stay silent even at max zoom-out.
                float dx = WrapDelta(at.X - Cam.X, S.W), dy = WrapDelta(at.Y - Cam.Y, S.H);
                // Sounds beyond 1.3 view heights in world distance are skipped. Place passes the
                // nearest wrapped copy, so panning is measured from the camera's side.
                if (new Vector2(dx, dy).Length() <= ViewH * 1.3f) Sfx.PlayAt(sound, Place(at.X, at.Y), vol, ViewH * 1.3f);
            }
        }
    }

    private void AddKill(GameEvent ev)
    {
        // Out-of-range indices give null; a null victim shows an empty name before "'s".
        var victim = ev.Victim >= 0 && ev.Victim < S.Players.Count ? S.Players[ev.Victim] : null;
        var killer = ev.Killer >= 0 && ev.Killer < S.Players.Count ? S.Players[ev.Killer] : null;
        // Falls back to "ship" when the name is missing or not in Ships.All.
        string shipType = ev.Name != null && Ships.All.TryGetValue(ev.Name, out var def) ? def.Name : "ship";
        var mute = new Color(0.6f, 0.67f, 0.67f, 1);
        // A valid killer other than the victim gives "killer destroyed victim's ship"; self-kills
        // and unknown killers give "victim's ship was destroyed".
        var parts = killer != null && ev.Killer != ev.Victim
            ? new[] { (killer.Name, Palette.Player(ev.Killer)), (" destroyed ", mute), ($"{victim?.Name}'s {shipType}", Palette.Player(ev.Victim)) }
            : new[] { ($"{victim?.Name}'s {shipType}", Palette.Player(ev.Victim)), (" was destroyed", mute) };
        Feed.Add((Godot.Time.GetTicksMsec(), parts));
        if (Feed.Count > 5) Feed.RemoveAt(0);
    }

    private void UpdateParticles(float dt)
    {
        // In-place compaction: w is the write index, survivors move down in their original order,
        // and the tail is cut off afterwards.
        int w = 0;
        for (int i = 0; i < Particles.Count; i++)
        {
            var p = Particles[i];
            p.Life -= dt;
            if (p.Life <= 0) continue;
            if (p.Drag > 0) p.Vel *= Mathf.Exp(-p.Drag * dt);
            if (p.Kind == PKind.Seek && ShipsById.TryGetValue(p.Target, out var ship))
            {
                // Homes on the ship's raw position, without the Alpha interpolation used for
                // drawing.
                var to = new Vector2(WrapDelta(ship.X / 32f - p.Pos.X, S.W), WrapDelta(ship.Y / 32f - p.Pos.Y, S.H));
                float d = Math.Max(1f, to.Length());
                p.Vel += to / d * 900 * dt;                                // accelerate toward the seek target
                // Within 20 units the particle's life is zeroed; it is still written back this
                // pass and removed on the next one.
                if (d < 20) p.Life = 0;
            }
            p.Pos += p.Vel * dt;
            p.Rot += p.Spin * dt;
            Particles[w++] = p;
        }
        Particles.RemoveRange(w, Particles.Count - w);
    }
}
