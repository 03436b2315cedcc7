/*
 * Fills the world rectangle with seeded stars in three parallax layers plus five nebulae, then
 * redraws them around the camera each frame. Build must run before _Draw. Positions wrap on the
 * world width and height so the field tiles without seams, and stars outside the view box are
 * skipped.
 */
using System;
using System.Linq;
using Godot;
using Lanretia.Core.Sim;
using Lanretia.Game.Art;

namespace Lanretia.Game.Battle;

/// <summary>Parallax starfield + nebula fog. Quantized star rects (no per-pixel
/// visibility test).</summary>
public partial class Starfield : Node2D
{
    private struct Star { public float X, Y; public Color C; }
    private sealed class Layer { public float F, Size, Alpha; public Star[] Pts = []; }
    private sealed class Nebula { public float X, Y, R; public Color C; }

    public BattleView V = null!;
    private Layer[] _layers = [];
    private Nebula[] _nebulae = [];

    /// <summary>Rng call order: per-layer star loops first, then nebulae.</summary>
    public void Build(SimState s, int seed)
    {
        var rng = new Random(seed);
        float Next() => (float)rng.NextDouble();
        // Star counts scale linearly with W*H against this constant; at exactly that area the
        // layers get 260, 170 and 90 stars.
        float area = (float)s.W * s.H / 62914560f;
        var white = Colors.White;
        var warm = Color.FromHtml("#ffd8a8");
        var cool = Color.FromHtml("#a8c8ff");
        // Each tuple holds the parallax factor, base star count, size and alpha, so slower layers
        // are also smaller and dimmer.
        _layers = new[] { (0.25f, 260, 1.0f, 0.45f), (0.55f, 170, 1.4f, 0.7f), (1f, 90, 2.0f, 0.95f) }
            .Select(l => new Layer
            {
                F = l.Item1, Size = l.Item3, Alpha = l.Item4,
                Pts = Enumerable.Range(0, (int)(l.Item2 * area)).Select(_ =>
                {
                    // The colour roll is drawn before X and Y, giving 15% warm, 15% cool and 70%
                    // white stars.
                    float t = Next();
                    return new Star { X = Next() * s.W, Y = Next() * s.H,
                        C = t < 0.15f ? warm : t < 0.3f ? cool : white };
                }).ToArray(),
            }).ToArray();
        Color[] tints = [new(0.27f, 0.16f, 0.55f, 1f), new(0.12f, 0.24f, 0.55f, 1f),
                         new(0.47f, 0.12f, 0.35f, 1f), new(0.08f, 0.35f, 0.43f, 1f)];
        _nebulae = Enumerable.Range(0, 5).Select(_ => new Nebula
        {
            X = Next() * s.W, Y = Next() * s.H,
            R = 1500f + Next() * 2500f, C = tints[rng.Next(4)],
        }).ToArray();
    }

    private static float WrapDelta(float d, float size)
    {
        // The result lands within half a size of zero. With size 100, 130 becomes 30 and -70
        // becomes 30.
        d %= size;
        if (d > size / 2) d -= size; else if (d < -size / 2) d += size;
        return d;
    }

    public override void _Draw()
    {
        var s = V.S;
        // A zero width means Build has not sized anything yet, and WrapDelta would then compute a
        // modulo by zero.
        if (s.W == 0) return;
        Vector2 cam = V.Cam;

        // view half-extents for culling
        float halfW = V.ViewH * 1.2f * Math.Max(1f,
            V.GetViewportRect().Size.X / Math.Max(1f, V.GetViewportRect().Size.Y));
        float halfH = V.ViewH * 0.6f;

        foreach (var ne in _nebulae)
        {
            // Nebulae scroll at 0.12 of camera motion, and their wrapped offsets are shrunk by
            // 0.6.
            var p = cam + new Vector2(WrapDelta(ne.X - cam.X * 0.12f, s.W), WrapDelta(ne.Y - cam.Y * 0.12f, s.H)) * 0.6f;
            Art.Glow.Draw(this, p, ne.R * 0.6f, new Color(ne.C, 0.16f));
        }
        // Zooming in shrinks ViewH and enlarges stars. At a quarter of BaseViewH, growth is 2 and
        // the size factor is 1.4.
        float growth = MathF.Sqrt(BattleView.BaseViewH / V.ViewH);
        foreach (var ly in _layers)
        {
            float sz = V.Scr(Math.Max(1f, ly.Size * (0.6f + 0.4f * growth)));
            foreach (var st in ly.Pts)
            {
                float rx = WrapDelta(st.X - cam.X * ly.F, s.W), ry = WrapDelta(st.Y - cam.Y * ly.F, s.H);
                if (Math.Abs(rx) > halfW || Math.Abs(ry) > halfH) continue;
                DrawRect(new Rect2(cam.X + rx, cam.Y + ry, sz, sz), new Color(st.C, ly.Alpha));
            }
        }
    }
}
