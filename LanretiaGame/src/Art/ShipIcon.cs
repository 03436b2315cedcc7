using Godot;

namespace Lanretia.Game.Art;

// A ship silhouette as a Control — ShipArt drawn in the Control's canvas with a tint,
// scaled to fit the Control's size.
public partial class ShipIcon : Control
{
    public string Type = "kestrel";
    public Color Tint = Palette.Players[0];

    public ShipIcon() { }
    public ShipIcon(string type, Color tint, float size)
    {
        Type = type; Tint = tint;
        CustomMinimumSize = new Vector2(size, size);
        MouseFilter = MouseFilterEnum.Pass;
    }

    public override void _Draw()
    {
        Vector2 sz = Size;
        // Icon radius fills 46% of the shorter side: 48 px and radius 20 give scale 1.104.
        float u = Mathf.Min(sz.X, sz.Y) * 0.46f / ShipArt.IconRadius(Type);
        // Centres the drawing origin in the box.
        DrawSetTransform(sz / 2f, 0f, new Vector2(u, u));
        ShipArt.Draw(this, Type, Tint, 0f);
    }
}
