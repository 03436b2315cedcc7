/*
 * Draws ships onto a Godot CanvasItem, either from a per-type PNG sprite sheet or, when no PNG
 * exists, from procedural polygons: the shared hull outline from Hulls plus a per-type table of
 * cockpit, plate, ring, line and engine details. DrawAt sets the canvas transform from a position
 * and a 16-step facing, calls Draw, then resets the transform to identity; calling Draw directly
 * relies on whatever transform the caller has set. Draw checks Sprite first, and Sprite lazily
 * fills a per-type cache that also records misses. On either path the debug hitbox overlay comes
 * from the Hulls collision polygons.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;
using Lanretia.Core.Sim;

namespace Lanretia.Game.Art;

/// Ship drawing. When a PNG art pass has shipped for a type
/// (res://assets/ships/<id>.png, 16 cell-directional frames) it renders that;
/// otherwise it falls back to the procedural polygon path. Shape data is shared
/// with the client (Hulls).
public static class ShipArt
{
    public const float SpriteScale = 2f;
    /// <summary>
    /// Keyed by ship type. A null entry means no PNG exists for that type, so the resource lookup
    /// runs once per type rather than on every frame.
    /// </summary>
    private static readonly Dictionary<string, Texture2D?> Sprites = new();

    public static Texture2D? Sprite(string type)
    {
        if (!Sprites.TryGetValue(type, out var t))
        {
            var path = $"res://assets/ships/{type}.png";
            // Checking existence first means missing art becomes a cached null, which sends Draw
            // to the procedural path.
            t = ResourceLoader.Exists(path) ? GD.Load<Texture2D>(path) : null;
            Sprites[type] = t;
        }
        return t;
    }
    public const float WorldPerPx = 4f; // module art is authored at 16px/module → 64 world units per module

    #region art tables
    private abstract record Detail;
    private sealed record PolyD((double X, double Y)[] Pts, Fill Fill) : Detail;
    private sealed record CircleD(float X, float Y, float R, Fill Fill) : Detail;
    private sealed record RingD(float X, float Y, float R, float Width) : Detail;
    private sealed record LineD(float X1, float Y1, float X2, float Y2) : Detail;
    private enum Fill { Cockpit, Plate, Mine }
    private sealed record ArtDef(Detail[] Details, (float X, float Y)[] Engines);

    /// <summary>
    /// Coordinates are in art pixels with the nose toward -Y. Engines are nozzle points for the
    /// flame triangles. With no PNG, a type missing from this table or from Hulls.Shapes throws
    /// KeyNotFoundException in Draw.
    /// </summary>
    private static readonly Dictionary<string, ArtDef> Defs = new()
    {
        ["kestrel"] = new(new Detail[]
        {
            new PolyD(Hulls.Mirror((0, -6), (1.5, -2), (0, 0)), Fill.Cockpit),
            new LineD(5, -7, 5, -1), new LineD(-5, -7, -5, -1),
        }, new[] { (2.5f, 8f), (-2.5f, 8f) }),
        ["bulwark"] = new(new Detail[]
        {
            new PolyD(Hulls.Mirror((0, -15), (6, -10), (6, 2), (0, 5)), Fill.Plate),
            new CircleD(0, 8, 4.5f, Fill.Cockpit),
            new LineD(12, -6, 12, 12), new LineD(-12, -6, -12, 12), new LineD(0, -23, 0, -15),
        }, new[] { (9f, 19f), (0f, 19f), (-9f, 19f) }),
        ["wraith"] = new(new Detail[]
        {
            new PolyD(Hulls.Mirror((0, -8), (2, -3), (0, -1)), Fill.Cockpit),
            new LineD(7, -1, 9, 5), new LineD(-7, -1, -9, 5),
        }, new[] { (3f, 8f), (-3f, 8f) }),
        ["harrier"] = new(new Detail[]
        {
            new PolyD(Hulls.Mirror((0, -12), (2.5, -8), (0, -6)), Fill.Cockpit),
            new PolyD(Hulls.Shapes["harrier"].Parts[0], Fill.Plate),
            new PolyD(Hulls.Shapes["harrier"].Parts[1], Fill.Plate),
            new LineD(-4, 0, 4, 0), new LineD(-4, 6, 4, 6),
        }, new[] { (3f, 15f), (-3f, 15f), (11f, 12f), (-11f, 12f) }),
        ["mantis"] = new(new Detail[]
        {
            new PolyD(Hulls.Shapes["mantis"].Parts[0], Fill.Plate),
            new PolyD(Hulls.Shapes["mantis"].Parts[1], Fill.Plate),
            new PolyD(Hulls.Mirror((0, -5), (1.8, -1), (0, 1)), Fill.Cockpit),
            new LineD(-4, 4, 4, 4),
        }, new[] { (1.5f, 9f), (-1.5f, 9f) }),
        ["tempest"] = new(new Detail[]
        {
            new RingD(0, 1, 11, 3),
            new PolyD(Hulls.Mirror((0, -9), (2, -5), (0, -3)), Fill.Cockpit),
            new CircleD(0, 3, 3, Fill.Plate),
        }, new[] { (2f, 12f), (-2f, 12f) }),
        ["warden"] = new(new Detail[]
        {
            new PolyD(Hulls.Mirror((0, -10), (6, -6), (6, 4), (0, 7)), Fill.Plate),
            new PolyD(Hulls.Mirror((0, -7), (2, -4), (0, -2)), Fill.Cockpit),
            new CircleD(7, 11, 2, Fill.Mine), new CircleD(0, 13, 2, Fill.Mine), new CircleD(-7, 11, 2, Fill.Mine),
        }, new[] { (9f, 13f), (-9f, 13f) }),
        ["wisp"] = new(new Detail[]
        {
            new PolyD(Hulls.Mirror((0, -5), (1.3, -2), (0, -1)), Fill.Cockpit),
        }, new[] { (0f, 5f) }),
    };

    private static Vector2[] ToVectors(IEnumerable<(double X, double Y)> pts) => pts.Select(p => new Vector2((float)p.X, (float)p.Y)).ToArray();
    /// <summary>
    /// Repeats the first point so DrawPolyline also draws the closing edge. An empty array throws
    /// on pts[0].
    /// </summary>
    private static Vector2[] Closed(Vector2[] pts) => pts.Append(pts[0]).ToArray();

    /// <summary>
    /// Cockpit and mine fills are fixed colours whatever the ship colour. Plates, and any other
    /// fill, are the ship colour darkened.
    /// </summary>
    private static Color FillColor(Fill f, Color c) => f switch
    {
        Fill.Cockpit => new Color(0.78f, 0.94f, 1f, 0.85f),
        Fill.Mine => new Color(1f, 0.35f, 0.27f, 0.9f),
        _ => Palette.Shade(c, -0.55f),
    };
    #endregion

    /// Draws a ship of the given type into a CanvasItem's current transform. Nose
    /// is up (-y), sized roughly 64 units per module (4px world per art px).
    /// `hitbox` overlays the actual collision polygons (yellow) for debugging.
    /// `facingRad` orients the hitbox overlay only.
    public static void Draw(CanvasItem ci, string type, Color color,
        float flame = 0, bool hitbox = false, float facingRad = 0, int facing = 0, float alpha = 1f)
    {
        Texture2D? tex = Sprite(type);
        if (tex != null)
        {
            // Cell-directional frames: 16 across, picked by the facing.
            float cell = tex.GetWidth() / 16f, h = tex.GetHeight();
            // Masking with 15 keeps the frame index in 0..15 for any facing: 17 gives frame 1 and
            // -1 gives frame 15.
            var src = new Rect2(cell * (facing & 15), 0, cell, h);
            // The frame is drawn at half its pixel size, centred on the origin. A 1024x64 sheet
            // gives 64px cells drawn as a 32x32 rect from (-16,-16), which is 128 world units
            // under DrawAt's scale of 4.
            float w = cell / 2f, ht = h / 2f;
            ci.DrawTextureRectRegion(tex, new Rect2(-w / 2, -ht / 2, w, ht), src, new Color(1, 1, 1, alpha));
            // The canvas is not rotated for sprites, so the hitbox is rotated here by facingRad.
            // The procedural path passes 0 because its canvas is already rotated.
            if (hitbox) DrawHitbox(ci, type, facingRad);
            return;
        }

        var def = Defs[type];

        // Ink multiplies only alpha, so fading a ship keeps its hues. Each flame is a triangle
        // 3.6px wide whose tip sits 5 + 5·flame px below the nozzle and is fully transparent,
        // giving a fade-out. For example, flame 1 reaches 10px.
        Color Ink(Color c) => new(c.R, c.G, c.B, c.A * alpha);

        // engines (drawn first, behind the hull)
        if (flame > 0)
            foreach (var (x, y) in def.Engines)
                ci.DrawPolygon(new[] { new Vector2(x - 1.8f, y), new Vector2(x + 1.8f, y),
                    new Vector2(x, y + 5 + flame * 5) },
                    new[] { Ink(new Color(1f, 0.94f, 0.7f, 0.95f)), Ink(new Color(1f, 0.94f, 0.7f, 0.95f)),
                        new Color(1f, 0.25f, 0, 0) });

        var outline = ToVectors(Hulls.Shapes[type].Hull);
        float minY = outline.Min(p => p.Y), maxY = outline.Max(p => p.Y);
        var top = Ink(Palette.Shade(color, -0.35f));
        var bottom = Ink(Palette.Shade(color, -0.78f));
        ci.DrawPolygon(outline, outline.Select(p =>
            {
                // t runs from 0 at the hull's top to 1 at its bottom. Max(1, …) avoids dividing by
                // zero for a flat outline. For a hull spanning Y -10..10, a vertex at Y 0 gets t
                // 0.5, halfway between the -0.35 and -0.78 shades.
                float t = (p.Y - minY) / Mathf.Max(1, maxY - minY);
                return top.Lerp(bottom, t);
            }).ToArray(), null, null);
        // A lighter outline is drawn over the gradient fill so the hull edge stands out.
        ci.DrawPolyline(Closed(outline), Ink(Palette.Shade(color, 0.15f)));

        var panel = Ink(Palette.Shade(color, 0.3f));
        // Details draw in table order, so later entries cover earlier ones. For example, the
        // mantis cockpit lies over its two plates.
        foreach (var d in def.Details)
        {
            switch (d)
            {
                case PolyD p:
                    var pts = ToVectors(p.Pts);
                    ci.DrawColoredPolygon(pts, Ink(FillColor(p.Fill, color)));
                    ci.DrawPolyline(Closed(pts), panel);
                    break;
                case CircleD c:
                    ci.DrawCircle(new Vector2(c.X, c.Y), c.R, Ink(FillColor(c.Fill, color)));
                    ci.DrawArc(new Vector2(c.X, c.Y), c.R, 0, Mathf.Tau, 16, panel);
                    break;
                case RingD r:
                    // Draws a thick antialiased band, then a thin lighter arc at the same radius
                    // as a highlight.
                    ci.DrawArc(new Vector2(r.X, r.Y), r.R, 0, Mathf.Tau, 32, Ink(Palette.Shade(color, -0.1f)), r.Width, true);
                    ci.DrawArc(new Vector2(r.X, r.Y), r.R, 0, Mathf.Tau, 32, Ink(Palette.Shade(color, 0.45f)));
                    break;
                case LineD l:
                    ci.DrawLine(new Vector2(l.X1, l.Y1), new Vector2(l.X2, l.Y2), Ink(Palette.Shade(color, 0.25f)));
                    break;
            }
        }

        if (hitbox) DrawHitbox(ci, type, 0);
    }

    /// Positions the CanvasItem's transform for a ship at `pos`. PNG sprites are
    /// split-facing: 16 cell-directional frames, with a 2× display
    /// scale — no canvas rotation. Procedural fallback (nose-up authoring)
    /// still uses canvas rotation.
    public static void DrawAt(CanvasItem ci, Vector2 pos, string type, int facing, Color color,
        float flame = 0, bool hitbox = false, float alpha = 1)
    {
        // Each facing step is π/8. For example, facing 4 gives π/2, a quarter turn.
        float rot = (facing & 15) * Mathf.Pi / 8; // bearing in 22.5° steps
        const float scale = 4f;         // px → world: 4 world units per art px
        bool png = Sprite(type) != null;
        // Rotation applies only to procedural art, which is authored nose-up. Sprites get
        // orientation from their frame instead. The uniform scale of 4 applies to both paths.
        ci.DrawSetTransform(pos, png ? 0 : rot, new Vector2(scale, scale));
        Draw(ci, type, color, flame, hitbox, rot, facing, alpha);
        // Restores the identity transform so later draws on the same CanvasItem are not offset,
        // rotated or scaled.
        ci.DrawSetTransform(Vector2.Zero, 0, Vector2.One);
    }

    public static void DrawHitbox(CanvasItem ci, string type, float rotation)
    {
        // The rotation is applied to the polygon points themselves, inside whatever transform the
        // canvas already has.
        var xf = Transform2D.Identity.Rotated(rotation);
        foreach (var part in Hulls.HitPolys(type))
            ci.DrawPolyline(Closed(ToVectors(part).Select(p => xf * p).ToArray()), new Color(1, 1, 0.3f, 0.9f));
    }

    /// Icon radius in art pixels: hull bounding radius plus a little bow clearance.
    public static float IconRadius(string type) => Hulls.HitRadius(type) + 1;
}
