/*
 * Builds one 128x128 white radial gradient texture on first use and reuses it for every later
 * draw. Draw stretches that texture over a square twice the radius wide around a point, and the
 * colour passed in tints it.
 */
using Godot;

namespace Lanretia.Game.Art;

/// <summary>Soft radial-glow texture, cached; used for additive thruster and impact halos.</summary>
public static class Glow
{
    private static Texture2D? _soft;
    /// <summary>
    /// Three stops: opaque at the centre, alpha 0.55 at 35% out, transparent at the edge; white so
    /// the tint alone sets the hue.
    /// </summary>
    public static Texture2D Soft => _soft ??= Make(new[] { 0f, 0.35f, 1f },
        new[] { new Color(1, 1, 1, 1), new Color(1, 1, 1, 0.55f), new Color(1, 1, 1, 0) });

    private static Texture2D Make(float[] offsets, Color[] colors)
    {
        var g = new Gradient { Offsets = offsets, Colors = colors };
        // FillTo at the top-edge midpoint makes the fade span half the width, reaching zero at the
        // inscribed circle.
        return new GradientTexture2D { Gradient = g, Width = 128, Height = 128, Fill = GradientTexture2D.FillEnum.Radial, FillFrom = new(0.5f, 0.5f), FillTo = new(0.5f, 0) };
    }

    /// <summary>Additive halo centred at pos.</summary>
    public static void Draw(CanvasItem ci, Vector2 pos, float radius, Color color)
        => ci.DrawTextureRect(Soft, new Rect2(pos - new Vector2(radius, radius), new Vector2(radius * 2, radius * 2)), false, color);
}
