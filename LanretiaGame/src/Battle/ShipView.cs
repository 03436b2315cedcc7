/*
 * Draws battle ships and rocks as Godot nodes, fed each frame through Sync from simulation Element
 * records. Sync stores or reads the element, positions the node via BattleView.PlaceOf and queues
 * a redraw, and _Draw renders from what Sync kept. ShipView needs V assigned before its first Sync
 * or draw. Rock outlines come from four jittered nine-point polygons built once from a fixed seed,
 * so they repeat identically every run.
 */
using System.Linq;
using Godot;
using Lanretia.Core.Sim;
using Lanretia.Game.Art;

namespace Lanretia.Game.Battle;

public partial class ShipView : Node2D {
    public BattleView V = null!;
    Element _e = new();
    int _lastCrew = -1;
    float _flash;
    public void Sync(Element e) {
        _e = e;
        Position = V.PlaceOf(e);
        // A crew drop starts a 0.12 second white flash; _lastCrew starts at -1, so the first Sync
        // never flashes.
        if (_lastCrew >= 0 && e.Crew < _lastCrew) _flash = 0.12f;
        _lastCrew = e.Crew;
        // The flash only counts down while Sync keeps being called.
        _flash = Mathf.Max(0, _flash - (float)GetProcessDeltaTime());
        QueueRedraw();
    }
    public override void _Draw() {
        var e = _e;
        var col = Palette.Player(e.Owner);
        if (e.Exploding) {
            // Above p = 0.82 the white hull is drawn with alpha rising from 0 there to 1 at p = 1;
            // the glow widens by up to 120 as p falls while fading.
            float p = e.Life / (float)Mechanics.ExplosionFrames;
            if (p > 0.82f) ShipArt.DrawAt(this, Vector2.Zero, e.Type, e.Facing, Colors.White, 0, false, (p - 0.82f) / 0.18f);
            float er = (1 - p) * 120 + V.Scr(6);
            Glow.Draw(this, Vector2.Zero, er, new Color(1f, 0.75f, 0.40f, 0.9f * p));
            Glow.Draw(this, Vector2.Zero, er * 0.45f, new Color(1f, 0.98f, 0.86f, 0.9f * p));
            return;
        }
        if (e.Cloaked && e.Team != V.MyTeam) return;
        // Only own-team cloaked ships reach here, pulsing between alpha 0.2 and 0.4.
        float alpha = e.Cloaked ? 0.30f + 0.1f * Mathf.Sin(V.Time * 8) : 1f;
        float thrust = ((e.Inp & Buttons.Thrust) != 0 && !e.Cloaked) ? 0.6f + (float)GD.RandRange(0, 0.4) : 0f;
        ShipArt.DrawAt(this, Vector2.Zero, e.Type, e.Facing, _flash > 0 ? Colors.White : col, thrust, V.ShowHitbox, alpha);
        if (e.Shield > 0) {
            // For example, Radius 10 gives a shield radius of (10 + 6) * 4 = 64.
            float sr = (Ships.All[e.Type].Radius + 6) * 4;
            float sa = 0.25f + 0.2f * Mathf.Sin(V.Time * 30);
            Glow.Draw(this, Vector2.Zero, sr, new Color(0.55f, 0.86f, 1, sa));
            DrawArc(Vector2.Zero, sr * 0.92f, 0, Mathf.Tau, 48, new Color(0.8f, 0.95f, 1, 0.7f), V.Scr(2), true);
        }
    }
}

public partial class RockView : Node2D {
    static readonly Vector2[][] Shapes = BuildShapes();
    float _r;
    int _shape;
    static Vector2[][] BuildShapes() {
        var rng = new System.Random(7);
        return [.. Enumerable.Range(0, 4).Select(_ => Enumerable.Range(0, 9)
            .Select(i => { float a = i / 9f * Mathf.Tau; float rr = 0.72f + (float)rng.NextDouble() * 0.38f; return new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rr; })
            .ToArray())];
    }
    public void Sync(BattleView v, Element e) {
        Position = v.PlaceOf(e);
        // Rot counts sixteenths of a turn, so 4 is a quarter turn.
        Rotation = e.Rot * Mathf.Tau / 16f;
        // The _r == 0 test forces the first redraw even when shape 0 matches the default.
        if (_shape != e.Shape || _r == 0) { _shape = e.Shape; _r = e.R * 1.15f; QueueRedraw(); }
    }
    public override void _Draw() {
        var verts = Shapes[_shape & 3].Select(p => p * _r).ToArray();
        // X + Y projects vertices onto a diagonal, shading light at the minimum to dark at the
        // maximum.
        float min = verts.Min(p => p.Y + p.X), max = verts.Max(p => p.Y + p.X);
        var light = Color.FromHtml("#8d7a64");
        var dark = Color.FromHtml("#3a3028");
        DrawPolygon(verts, verts.Select(p => light.Lerp(dark, (p.Y + p.X - min) / (max - min))).ToArray());
        DrawPolyline([.. verts, verts[0]], Color.FromHtml("#b8a288"), -1, false);
    }
}
