using System;
using Godot;
using Lanretia.Core.Sim;
using Lanretia.Game.Art;

namespace Lanretia.Game.Battle;

/// <summary>Planet: a shaded, striped disc whose size and colour come from the simulated element.</summary>
public partial class PlanetView : Node2D
{
    public BattleView V = default!;
    float _r, _hue;

    // The element, positioned and sized in battle-local space.
    public void Sync(Element e)
    {
        Position = V.Place(e.X / 32f, e.Y / 32f);
        _r = e.R;
        _hue = e.Hue / 360f;
        QueueRedraw();
    }

    public override void _Draw()
    {
        float r = _r;
        // The gravity well, faint.
        if (V.ShowWell)
        {
            float well = Mechanics.GravityRadius;
            var ring = new Color(0.55f, 0.67f, 1f, 0.12f);
            for (int k = 0; k < 72; k++)
            {
                float a0 = k / 72f * MathF.PI * 2;
                // Each of the 72 steps spans 5°, but only 2° (0.0349 rad) is drawn, leaving 3°
                // gaps that make the ring dashed.
                DrawArc(Vector2.Zero, well, a0, a0 + 0.03490659f, 3, ring, -1, false);
            }
        }
        // The body: halo, dark disc, offset inner discs, bright glint.
        Glow.Draw(this, Vector2.Zero, r * 1.8f, Color.FromHsv(_hue, 0.6f, 1, 0.4f));
        // The hue shift wraps with % 1 so it stays within 0–1.
        DrawCircle(Vector2.Zero, r, Color.FromHsv((_hue + 0.05f) % 1f, 0.7f, 0.18f));
        DrawCircle(new Vector2(-r * 0.12f, -r * 0.12f), r * 0.84f,
            Color.FromHsv(_hue, 0.6f, 0.42f, 1));
        DrawCircle(new Vector2(-r * 0.3f, -r * 0.3f), r * 0.5f, Color.FromHsv(_hue, 0.45f, 0.62f, 1));
        Glow.Draw(this, new Vector2(-r * 0.4f, -r * 0.4f), r * 0.45f,
            Color.FromHsv(_hue, 0.25f, 1, 0.5f));
        // Five slanted stripes across the disc, each a chord clipped to the circle.
        var stroke = Color.FromHsv((_hue + 0.11f) % 1f, 0.5f, 0.85f, 0.14f);
        for (int k = -2; k <= 2; k++)
        {
            float off = k * r * 0.36f;
            // This is half the chord at offset off, shrunk 8% to stay off the rim. For k = ±2, off
            // = 0.72r gives half ≈ 0.64r. Max(0, …) keeps the root's argument non-negative.
            float half = MathF.Sqrt(Math.Max(0, r * r - off * off)) * 0.92f;
            DrawLine(new Vector2(-half, off - half * 0.12f), new Vector2(half, off + half * 0.12f),
                stroke, Math.Max(1, r * 0.1f), true);
        }
    }
}
