/*
 * Draws the battle's moving effects each frame from the state in V.S. These are the ghost trails
 * of players in hyperjump, projectiles styled by their Look, and laser or arc beams. Sim
 * coordinates are divided by 32 before V.Place maps them to the screen, and V.Scr scales sizes.
 * The shared _rng gives missile flames and arcs new random shapes on every redraw.
 */
using System;
using System.Linq;
using Godot;
using Lanretia.Core.Sim;
using Lanretia.Game.Art;

namespace Lanretia.Game.Battle;

public partial class ShotLayer : Node2D
{
    /// <summary>
    /// Must be assigned before the node first draws, because _Draw dereferences it with no null
    /// check.
    /// </summary>
    public BattleView V = null!;
    private readonly Random _rng = new();
    private static Vector2 Rot(Vector2 v, float a) => v.Rotated(a);

    public override void _Draw()
    {
        var s = V.S;
        foreach (var p in s.Players)
            if (p.Status == PlayerStatus.Warp && p.Warp != null) DrawWarp(p);
        foreach (var e in s.Elements)
        {
            if (e.K == Kind.Proj) DrawProjectile(e);
            else if (e.K == Kind.Laser) DrawLaser(e);
        }
    }

    private void DrawWarp(Player p)
    {
        // t rises from 0 when Timer equals HyperjumpLife to 1 when Timer reaches 0, so half the
        // life remaining gives t = 0.5.
        float t = 1f - p.Timer / (float)Mechanics.HyperjumpLife;
        // Facing counts sixteenths of a turn, so facing 0 points up at (0,-1) and facing 4 points
        // right at (1,0).
        float ang = p.Warp!.Facing * MathF.PI / 8f;
        var dir = new Vector2(MathF.Sin(ang), -MathF.Cos(ang));
        var pos = new Vector2(p.Warp.X / 32f, p.Warp.Y / 32f);
        // Four ghosts are drawn from farthest (i = 3) to nearest. At t = 0 they trail 1100, 825,
        // 550 and 275 units behind, and they close to zero as t reaches 1. At t = 1 their alpha
        // runs from 0.75 for i = 0 down to 0.3 for i = 3.
        for (int i = 3; i >= 0; i--)
        {
            float dist = (1f - t) * 1100f * (i + 1) / 4f;
            var q = pos - dir * dist;
            ShipArt.DrawAt(this, V.Place(q.X, q.Y), p.Warp.Type, p.Warp.Facing,
                Palette.Player(p.Idx), 0f, false, (0.15f + 0.6f * t) * (1f - i * 0.2f));
        }
    }

    private void DrawProjectile(Element e)
    {
        var pos = V.PlaceOf(e);
        var col = Palette.LookColor(e.Look);
        var pc = Palette.Player(e.Owner);
        // The direction comes from velocity, not Facing. A stationary shot gives Atan2(0,0) = 0
        // and points along +x.
        float ang = MathF.Atan2(e.Vy, e.Vx);
        var d = new Vector2(MathF.Cos(ang), MathF.Sin(ang));
        switch (e.Look)
        {
            case Look.Bolt: case Look.Lance:
            {
                bool lance = e.Look == Look.Lance;
                // Tail length is 56 for a lance and 24 for a bolt. Each Math.Max sets a fixed
                // minimum whatever Scr returns.
                float len = (lance ? 14 : 6) * 4;
                DrawLine(pos - d * len, pos, new Color(pc, 0.5f), Math.Max(V.Scr(2f), 4f * (lance ? 2.4f : 1.6f)), true);
                DrawLine(pos - d * len * 0.8f, pos, col, Math.Max(V.Scr(1f), 4f * (lance ? 1f : 0.7f)), true);
                break;
            }
            case Look.Shell:
            {
                float r = Math.Max(V.Scr(2.5f), 18f);
                Glow.Draw(this, pos, r * 1.8f, new Color(1f, 0.55f, 0.2f, 0.9f));
                Glow.Draw(this, pos, r * 0.8f, new Color(1f, 0.97f, 0.88f, 1f));
                break;
            }
            case Look.Flak: case Look.Pellet:
                DrawCircle(pos, Math.Max(V.Scr(1.2f), 5.6f), col);
                break;
            case Look.Missile:
            {
                float fa = e.Facing * MathF.PI / 8f;
                float m = Math.Max(V.Scr(0.5f), 3.6f);
                // The flame length is re-rolled between 6 and 9 each frame, so the exhaust
                // flickers.
                float fl = 6f + (float)_rng.NextDouble() * 3f;
                DrawColoredPolygon(new[] { pos + Rot(new Vector2(-1.5f, 3f) * m, fa), pos + Rot(new Vector2(0f, fl) * m, fa), pos + Rot(new Vector2(1.5f, 3f) * m, fa) },
                    new Color(1f, 0.63f, 0.24f, 0.9f));
                DrawColoredPolygon(new[] { pos + Rot(new Vector2(0f, -4f) * m, fa), pos + Rot(new Vector2(2f, 3f) * m, fa), pos + Rot(new Vector2(-2f, 3f) * m, fa) },
                    Palette.Shade(pc, 0.5f));
                break;
            }
            case Look.Drone:
            {
                float fa = e.Facing * MathF.PI / 8f;
                float m = Math.Max(V.Scr(0.6f), 4f);
                var outline = new[] { new Vector2(0, -4), new Vector2(3.5f, 2), new Vector2(0, 1), new Vector2(-3.5f, 2) }
                    .Select(v => pos + Rot(v * m, fa)).ToArray();
                DrawColoredPolygon(outline, Palette.Shade(pc, -0.3f));
                DrawPolyline(outline.Append(outline[0]).ToArray(), Palette.Shade(pc, 0.4f));
                // (int)(Time*6) % 2 switches every sixth of a second, so the centre alternates
                // between white and the owner colour.
                DrawCircle(pos, V.Scr(1f), ((int)(V.Time * 6) % 2 == 1) ? Colors.White : pc);
                break;
            }
            case Look.Pod:
            {
                float r = Math.Max(V.Scr(2f), 14f) * (1f + 0.15f * MathF.Sin(V.Time * 18f));
                Glow.Draw(this, pos, r * 1.6f, new Color(0.35f, 1f, 0.44f, 0.9f));
                Glow.Draw(this, pos, r * 0.6f, new Color(0.9f, 1f, 0.9f, 1f));
                break;
            }
            case Look.Mine:
            {
                // Arm reaching 0 means armed, which shows a blinking red core. Any other value
                // shows a grey core.
                bool armed = e.Arm == 0;
                float r = Math.Max(V.Scr(2f), 14f);
                // Mines on the viewer's team get a ring in the owner's shaded colour. All other
                // mines get a fixed red ring.
                var ring = e.Team == V.MyTeam ? Palette.Shade(pc, 0.2f) : Color.FromHtml("#ff7060");
                // Six spokes sit evenly around the ring and rotate at 0.8 radians per second of
                // V.Time.
                for (int j = 0; j < 6; j++)
                { float a = j / 6f * MathF.PI * 2 + V.Time * 0.8f; var o = new Vector2(MathF.Cos(a), MathF.Sin(a));
                  DrawLine(pos + o * r, pos + o * r * 1.6f, ring, Math.Max(V.Scr(1f), 2f), true); }
                DrawCircle(pos, r, Color.FromHtml("#2a2a30"));
                DrawArc(pos, r, 0, MathF.PI * 2, 16, ring, Math.Max(V.Scr(1f), 2f), true);
                var blink = armed ? (((int)(V.Time * 4) % 2 == 1) ? Color.FromHtml("#ff3020") : Color.FromHtml("#601010"))
                    : new Color(0.4f, 0.4f, 0.4f, 1f);
                DrawCircle(pos, r * 0.45f, blink);
                break;
            }
            // Any look not handled above falls back to a 12×12 square centred on the shot.
            default:
                DrawRect(new Rect2(pos - new Vector2(6, 6), new Vector2(12, 12)), col, true);
                break;
        }
    }

    private void DrawLaser(Element e)
    {
        // Without a start point, a0 and a1 both land on X,Y and the beam has zero length.
        var a0 = V.Place((e.HasStart ? e.Sx : e.X) / 32f, (e.HasStart ? e.Sy : e.Y) / 32f);
        var a1 = a0 + new Vector2(e.X - (e.HasStart ? e.Sx : e.X), e.Y - (e.HasStart ? e.Sy : e.Y)) / 32f;
        if (e.HasStart)
        {
            var d = new Vector2(e.X - e.Sx, e.Y - e.Sy) / 32f;
            // If the span exceeds half the world, it is taken the short way around. With W = 100,
            // d.X = 70 becomes -30.
            if (Math.Abs(d.X) > V.S.W / 2f) d.X -= Math.Sign(d.X) * V.S.W;
            if (Math.Abs(d.Y) > V.S.H / 2f) d.Y -= Math.Sign(d.Y) * V.S.H;
            a1 = a0 + d;
        }
        if (e.Look == Look.Arc)
        {
            DrawLine(a0, a1, new Color(0.47f, 0.7f, 1f, 0.45f), V.Scr(5f), true);
            var v = (a1 - a0).Orthogonal().Normalized();
            var pts = new System.Collections.Generic.List<Vector2> { a0 };
            // Six interior points sit at sevenths along the beam. Each is offset sideways by up to
            // half of Scr(10) either way and regenerated on every draw.
            for (int i = 1; i < 7; i++)
            {
                float f = i / 7f;
                float off = ((float)_rng.NextDouble() - 0.5f) * V.Scr(10f);
                pts.Add(a0 + (a1 - a0) * f + v * off);
            }
            pts.Add(a1);
            DrawPolyline(pts.ToArray(), new Color(0.91f, 0.96f, 1f, 1f), V.Scr(1.5f), true);
            return;
        }
        // Drone beams take the owner's colour, and every other beam takes its look's colour.
        var col = e.Look == Look.Drone ? Palette.Player(e.Owner) : Palette.LookColor(e.Look);
        // A wide translucent line is drawn first and a thin white core over it.
        DrawLine(a0, a1, new Color(col, 0.5f), V.Scr(3.5f), true);
        DrawLine(a0, a1, Colors.White, V.Scr(1f), true);
    }
}
