/*
 * Draws the battle overlay every frame on top of the battlefield, reading all state from the
 * BattleView in V and its simulation S. It draws edge arrows for off-screen ships first. Then it
 * draws either a right-hand column of player cards, when V.HudWidth is positive, or a row of small
 * boxes along the top. Last come a fading event feed and the V.Stats line. Drawing also prunes old
 * entries from V.Feed, so the shared list shrinks as a side effect of each redraw.
 */
using System;
using System.Linq;
using Godot;
using Lanretia.Core.Sim;
using Lanretia.Game.Art;
using Color = Godot.Color;

namespace Lanretia.Game.Battle;

public partial class Hud : Control
{
	/// <summary>
	/// Static, so one SystemFont is shared by every Hud; the font names are listed in order of
	/// preference.
	/// </summary>
	public static readonly Font Mono = new SystemFont { FontNames = ["Consolas", "Cascadia Mono", "Courier New"] };
	/// <summary>
	/// Must be assigned before the first _Draw; the null! only silences the compiler.
	/// </summary>
	public BattleView V = null!;

	public override void _Ready()
	{
		SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		MouseFilter = MouseFilterEnum.Ignore;   // never intercept battle input
	}

	void Text(string text, Vector2 at, int size, Color color, HorizontalAlignment align = HorizontalAlignment.Left, float width = -1)
		=> DrawString(Mono, at, text, align, width, size, color);

	public const float ColumnWidth = 214;

	public override void _Draw()
	{
		var S = V.S;
		// Nothing is drawn while S.W is zero.
		if (S.W == 0) return;
		Vector2 sz = Size;
		// Drawn first so the column, feed and stats paint over the arrows.
		DrawOffscreen();

		if (V.HudWidth > 0)
		{
			// Column along the right edge.
			float cx0 = sz.X - V.HudWidth;
			DrawRect(new(cx0, 0, V.HudWidth, sz.Y), new Color(6 / 255f, 10 / 255f, 22 / 255f, 0.78f));
			DrawRect(new(cx0, 0, 1, sz.Y), new Color(120 / 255f, 150 / 255f, 220 / 255f, 0.25f));
			float by = 12;
			// Cards stack downward: each DrawCard returns its bottom edge, and 10 px of gap is
			// added before the next.
			foreach (var p in S.Players)
				by = DrawCard(p, cx0 + 10, by, V.HudWidth - 20) + 10;
		}
		else
		{
			// Compact HUD along the top.
			float fx = 8;
			foreach (var p in S.Players)
			{
				DrawMini(p, fx, 8);
				// Boxes are 90 px wide, so a 96 px step leaves a 6 px gap.
				fx += 96;
			}
		}

		// Event feed (top-left, over the battlefield).
		ulong now = Time.GetTicksMsec();
		// Removes feed entries older than 6000 ms from the shared list itself.
		V.Feed.RemoveAll(f => now - f.At > 6000);
		float fy = 22;
		foreach (var (t, parts) in V.Feed)
		{
			float fx = 12;
			// Fades over the last 800 ms: an entry aged 5600 ms gets 400/800 = 0.5, and any entry
			// under 5200 ms old clamps to 1.
			float alpha = Math.Min(1, (6000 - (now - t)) / 800f);
			foreach (var (txt, c) in parts)
			{
				Text(txt, new(fx, fy), 13, new(c, alpha));
				// Segments sit side by side at their measured widths, so one line can mix colours.
				fx += Mono.GetStringSize(txt, fontSize: 13).X;
			}
			fy += 18;
		}

		Text(V.Stats, new(10, sz.Y - 10), 11, new(160 / 255f, 178 / 255f, 220 / 255f, 0.55f));
	}

	/// <summary>Status card for one player. Returns bottom y.</summary>
	float DrawCard(Player p, float X, float y, float w)
	{
		var S = V.S;
		Color col = Palette.Player(p.Idx);
		V.ShipsById.TryGetValue(p.ShipId, out var e);
		// Uses the live ship's type, else the type warping in, else null; every later use of def
		// allows for null.
		var def = e != null ? Ships.All[e.Type] : p.Warp != null ? Ships.All[p.Warp.Type] : null;
		bool me = p.Idx == V.Me;
		// The own card is 118 px tall instead of 92, which leaves room for the readiness rows at
		// y+90 and y+103.
		float ch = me ? 118 : 92;
		DrawRect(new(X, y, w, ch), me ? new Color(40 / 255f, 62 / 255f, 110 / 255f, 0.55f) : new Color(20 / 255f, 28 / 255f, 51 / 255f, 0.6f));
		DrawRect(new(X, y, 3, ch), col);
		Text(p.Name.Length > 14 ? p.Name[..14] : p.Name, new(X + 10, y + 17), 14, col);
		if (S.Cfg.Mode == "teams") Text(p.Team == 0 ? "BLUE" : "RED", new(X + w - 38, y + 16), 11, Palette.Team(p.Team));

		string status = p.Status switch
		{
			PlayerStatus.Out => "ELIMINATED",
			PlayerStatus.Choose => "choosing ship…",
			PlayerStatus.Warp => (def?.Name ?? "") + " warping in",
			_ => (e?.Exploding == true ? (def?.Name ?? "") + " destroyed" : def != null ? def.Name + " · " + def.Cls : ""),
		};
		Color statusC = new(158 / 255f, 176 / 255f, 210 / 255f);
		Text(status, new(X + 10, y + 32), 12, statusC);

		Bar("CREW", e?.Crew ?? 0, def?.MaxCrew ?? 0, y + 42, Color.FromHtml("#2c9c3c"), Color.FromHtml("#6dff7a"));
		Bar("BATT", e?.Energy ?? 0, def?.MaxEnergy ?? 0, y + 58, Color.FromHtml("#b03020"), Color.FromHtml("#ff9a50"));

		// Fleet chips — "used" dimmed, the ship you're flying outlined.
		float fx = X + 10;
		for (int k = 0; k < p.Fleet.Length; k++)
		{
			bool used = p.Used[k];
			DrawRect(new(fx, y + 74, 12, 8), used ? new Color(1, 1, 1, 0.15f) : col);
			// Outlines each used slot whose type matches the living ship, so duplicate types get
			// several outlines.
			if (e?.Exploding != true && used && p.Fleet[k] == e?.Type) DrawRect(new(fx - 0.5f, y + 73.5f, 13, 9), Colors.White, false);
			fx += 16;
		}
		Text(p.Kills + "K", new(X, y + 82), 11, statusC, HorizontalAlignment.Right, w - 8);

		// Weapon and special readiness for my ship.
		if (me && e != null && def != null && !e.Exploding)
		{
			Readiness(def.WeaponName, e.WeaponCounter, def.WeaponWait, def.WeaponCost, y + 90);
			Readiness(def.SpecialName, e.SpecialCounter, def.SpecialWait, def.SpecialCost, y + 103);
		}
		return y + ch;

		void Bar(string label, int val, int max, float by, Color c1, Color c2)
		{
			Text(label, new(X + 10, by + 9), 11, new(0.49f, 0.54f, 0.66f), width: -1);
			float bx = X + 50, bw = w - 88;
			DrawRect(new(bx, by, bw, 9), new(1, 1, 1, 0.08f));
			// Clamped below at 0 but not above. For example, 12 of 18 crew gives r = 0.667,
			// filling two thirds and shading the end two thirds toward c2.
			float r = max > 0 ? Math.Max(0, val) / (float)max : 0;
			var pts = new[] { new Vector2(bx, by), new Vector2(bx + bw * r, by), new Vector2(bx + bw * r, by + 9), new Vector2(bx, by + 9) };
			if (r > 0) DrawPolygon(pts, [c1, c1.Lerp(c2, r), c1.Lerp(c2, r), c1]);
			// Draws one divider per unit only when max ≤ 42; max 18 gives 17 dividers.
			if (max <= 42) for (int i = 1; i < max; i++) DrawRect(new(bx + bw * i / max, by, 1, 9), new(0, 0, 0, 0.45f));
			Text(val.ToString(), new(bx + bw + 6, by + 9), 11, new(0.87f, 0.9f, 0.96f));
		}

		void Readiness(string label, int counter, int wait, int cost, float by)
		{
			// e is captured from DrawCard and is non-null here, because Readiness is only called
			// inside the e != null guard.
			bool ok = counter == 0 && e.Energy >= cost;
			Text(label.Length > 16 ? label[..16] : label, new(X + 10, by + 8), 10,
				ok ? new Color(0.8f, 1, 0.93f) : new Color(0.4f, 0.4f, 0.47f), width: -1);
			float bx = X + 112, bw = w - 120;
			DrawRect(new(bx, by + 2, bw, 5), new(1, 1, 1, 0.08f));
			// Mint when ready, red when energy is short of cost, grey while only the counter is
			// running.
			var c = ok ? new Color(0.53f, 1, 0.87f) : e.Energy < cost ? new Color(0.67f, 0.33f, 0.33f) : new Color(0.4f, 0.47f, 0.53f);
			// The fill is 1 − counter/wait: counter 10 of wait 20 fills half, and a wait of 0
			// fills fully.
			DrawRect(new(bx, by + 2, bw * (wait > 0 ? 1 - counter / (float)wait : 1), 5), c);
		}
	}

	/// <summary>Compact status readout for the top HUD.</summary>
	void DrawMini(Player p, float lx, float top)
	{
		V.ShipsById.TryGetValue(p.ShipId, out var e);
		DrawRect(new(lx, top, 90, 30), new(6 / 255f, 10 / 255f, 22 / 255f, 0.7f));
		Text(p.Name.Length > 11 ? p.Name[..11] : p.Name, new(lx + 4, top + 11), 11, Palette.Player(p.Idx));
		if (e != null)
		{
			var def = Ships.All[e.Type];
			// Widths scale to 82 px at full crew or energy.
			DrawRect(new(lx + 4, top + 16, 82f * e.Crew / def.MaxCrew, 4), new(0.27f, 0.8f, 0.27f));
			DrawRect(new(lx + 4, top + 23, 82f * e.Energy / def.MaxEnergy, 3), new(0.93f, 0.53f, 0.2f));
		}
	}

	void DrawOffscreen()
	{
		var S = V.S;
		Vector2 sz = Size;
		// The battlefield width excludes the right column, so arrows stay out of it.
		float bw = sz.X - V.HudWidth;
		Vector2 center = new(bw / 2, sz.Y / 2);
		float margin = bw / 2 - 18, vMargin = sz.Y / 2 - 18;
		foreach (var o in S.Elements)
		{
			// Skips non-ships, wrecks, and the own ship; cloaked ships are hidden only when they
			// are on another team.
			if (o.K != Kind.Ship || o.Exploding || o.Owner == V.Me || (o.Cloaked && o.Team != V.MyTeam)) continue;
			Vector2 rel = V.ToScreen(V.PlaceOf(o)) - center;
			// Ships already on screen get no arrow.
			if (Math.Abs(rel.X) < bw / 2 && Math.Abs(rel.Y) < sz.Y / 2) continue;
			// The smaller axis factor pins the arrow to a rectangle inset 18 px. With bw 800,
			// height 600 and rel (1000, 100): s = min(382/1000, 282/100) = 0.382, placing it at
			// (382, 38.2) from center. Max(1, …) guards against division by zero.
			float s = Math.Min(margin / Math.Max(1, Math.Abs(rel.X)), vMargin / Math.Max(1, Math.Abs(rel.Y)));
			Vector2 at = center + rel * s;
			float ang = rel.Angle();
			Color col = Palette.Player(o.Owner);
			// The arrow shape points along +X and is rotated to face the ship.
			var pts = new Vector2[] { new(10, 0), new(-6, -7), new(-3, 0), new(-6, 7) }.Select(v => at + v.Rotated(ang)).ToArray();
			DrawColoredPolygon(pts, new Color(col, 0.85f));
			// Screen distance divided by V.Zoom and then by 4, rounded.
			int d = (int)Math.Round(rel.Length() / V.Zoom / 4f);
			// distance badge nudged toward the center so it doesn't clip off-screen at the edge
			Text(d.ToString(), at - new Vector2(MathF.Cos(ang), MathF.Sin(ang)) * 20 + new Vector2(-20, 4), 11, new(col, 0.8f), HorizontalAlignment.Center, 40);
		}
	}

}
