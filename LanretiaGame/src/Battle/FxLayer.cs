/*
 * Draws the battle particles in V.Particles, where each layer draws only the particle kinds its
 * mode selects. _Draw skips particles that Mine rejects. For each remaining particle it computes
 * t, the ratio Life / Max, and draws a shape for its kind whose size and alpha depend on t.
 */
using System.Linq;
using Godot;
using Lanretia.Core;

namespace Lanretia.Game.Battle;

/// <summary>
/// FX layer. Mode.Ion draws the ion field under the sprites, Mode.Smoke the smoke puffs,
/// Mode.Over every other effect as an overlay. All modes but smoke blend additively.
/// </summary>
public partial class FxLayer : Node2D
{
  public BattleView V;
  public enum Mode { Ion, Smoke, Over }
  readonly Mode _mode;

  public FxLayer() : this(Mode.Over) { }

  public FxLayer(Mode mode)
  {
    _mode = mode;
    // Smoke keeps normal alpha blending, because additive blending would brighten its dark puffs.
    if (mode != Mode.Smoke)
      Material = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add };
  }

  /// <summary>
  /// Over takes every kind that ion and smoke do not, so each kind is drawn by exactly one mode.
  /// </summary>
  bool Mine(Particle p) => _mode switch
  {
    Mode.Ion => p.Kind == PKind.Ion,
    Mode.Smoke => p.Kind == PKind.Smoke,
    _ => p.Kind != PKind.Ion && p.Kind != PKind.Smoke,
  };

  public override void _Draw()
  {
    foreach (Particle p in V.Particles)
    {
      if (!Mine(p)) continue;
      Vector2 c = V.Place(p.Pos.X, p.Pos.Y);
      // For example, Life 3 with Max 6 gives t = 0.5.
      float t = p.Life / p.Max;
      switch (p.Kind)
      {
        case PKind.Ion:
          // Green grows with t squared, giving 250/255 at t = 1 and 107.5/255 at t = 0.5. Alpha
          // reaches 1 once t is 0.625 or more.
          Color halo = new Color(1f, (60f + 190f * t * t) / 255f, 40f * t / 255f, Mathf.Min(1f, t * 1.6f));
          float sz = Mathf.Max(V.Scr(1.2f), p.Size * 4f * (0.5f + t * 0.5f));
          DrawRect(new Rect2(c - new Vector2(sz / 2, sz / 2), new Vector2(sz, sz)), halo, true);
          break;
        case PKind.Spark:
        case PKind.Seek:
          float ss = V.Scr(Mathf.Max(1f, p.Size * (0.4f + t * 0.6f)));
          DrawRect(new Rect2(c - new Vector2(ss / 2, ss / 2), new Vector2(ss, ss)),
            new Color(p.Color, Mathf.Min(1f, t * 1.5f)), true);
          break;
        case PKind.Smoke:
          DrawCircle(c, p.Size * 4f * (1.6f - t), new Color(0.23529412f, 0.19607843f, 0.1764706f, 0.35f * t));
          break;
        case PKind.Ring:
          // The radius is R0 at t = 1 and R1 at t = 0, with a floor of 0.5. For example, R0 2, R1
          // 10 and t 0.5 give 6.
          float rr = Mathf.Max(0.5f, p.R0 + (p.R1 - p.R0) * (1f - t));
          DrawArc(c, rr, 0f, Mathf.Tau, 48, new Color(p.Color, t), V.Scr(Mathf.Max(1f, p.Width * t)), true);
          break;
        case PKind.Debris:
          // len is a half-length, so the segment is Len*4 long, centred on c and pointing along
          // Rot.
          float len = p.Len * 4f * 0.5f;
          Vector2 dir = new Vector2(Mathf.Cos(p.Rot), Mathf.Sin(p.Rot)) * len;
          DrawLine(c - dir, c + dir, new Color(p.Color, Mathf.Min(1f, t * 2f)), V.Scr(1.5f), true);
          break;
        case PKind.Line:
          DrawLine(c, V.Place(p.To.X, p.To.Y), new Color(p.Color, t * 0.8f), V.Scr(3f * t), true);
          break;
      }
    }
  }
}
