/*
 * Maps player indices, team indices and projectile looks to fixed colours, with helpers that
 * lighten, darken or replace alpha.
 */
using Godot;
using Lanretia.Core.Sim;

namespace Lanretia.Game.Art;

/// <summary>Player, team and element colours.</summary>
public static class Palette
{
    /// <summary>Blue, orange, green, pink — up to four players.</summary>
    public static readonly Color[] Players =
    {
        Color.FromHtml("#4fd4ff"), Color.FromHtml("#ff9a3c"),
        Color.FromHtml("#8dff6a"), Color.FromHtml("#ff5ad1"),
    };
    public static readonly Color TeamBlue = Color.FromHtml("#6aa8ff");
    public static readonly Color TeamRed = Color.FromHtml("#ff6a6a");

    /// <summary>
    /// The unsigned cast turns negative indices into huge values, so negatives and indices of four
    /// or more both fall back to white.
    /// </summary>
    public static Color Player(int i) => (uint)i < Players.Length ? Players[i] : Colors.White;
    /// <summary>
    /// Positive f moves toward white, negative toward black by |f|; e.g. f = -0.25 goes a quarter
    /// of the way to black.
    /// </summary>
    public static Color Shade(Color c, float f) => f >= 0 ? c.Lerp(Colors.White, f) : c.Lerp(Colors.Black, -f);
    public static Color WithAlpha(Color c, float a) => new(c.R, c.G, c.B, a);
    /// <summary>
    /// Only team 0 is blue; every other value, negatives included, maps to red.
    /// </summary>
    public static Color Team(int t) => t == 0 ? TeamBlue : TeamRed;

    /// <summary>Projectile tint by damage element.</summary>
    public static Color LookColor(Look l) => l switch
    {
        Look.Bolt => Color.FromHtml("#fff3a0"),
        Look.Shell => Color.FromHtml("#ffb050"),
        Look.Lance => Color.FromHtml("#ffe070"),
        Look.Pellet => Color.FromHtml("#e0b0ff"),
        Look.Arc => Color.FromHtml("#7ff8ff"),
        Look.Pod => Color.FromHtml("#7dff8a"),
        Look.Mine => Color.FromHtml("#ff5040"),
        Look.Flak => Color.FromHtml("#9fd8ff"),
        Look.Needle => Color.FromHtml("#ffc0f0"),
        _ => Colors.White,
    };
}
