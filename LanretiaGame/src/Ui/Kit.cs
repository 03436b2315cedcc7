/*
 * Centralizes the app's look: color constants and system fonts feed the private Box builder, which
 * produces flat style boxes used both by BuildTheme and by per-widget overrides in the factory
 * helpers. BuildTheme gives a Theme to install once near the root of the control tree; the other
 * helpers build one control each, style it, wire its callback and return it unparented for the
 * caller to add. Clear empties a container so it can be rebuilt.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Lanretia.Game.Ui;

/// <summary>Shared terminal/command-deck look: theme, flat styles, widget helpers.</summary>
public static class Kit
{
    public static readonly Color Bg = Color.FromHtml("#04060f");
    public static readonly Color Panel = new(0.047f, 0.070f, 0.140f, 0.92f);
    public static readonly Color Panel2 = new(0.078f, 0.118f, 0.227f, 0.80f);
    public static readonly Color Line = new(0.43f, 0.59f, 0.9f, 0.30f);
    public static readonly Color Line2 = new(0.43f, 0.59f, 0.9f, 0.50f);
    public static readonly Color Text = Color.FromHtml("#dce6fa");
    public static readonly Color Muted = Color.FromHtml("#8193b8");
    public static readonly Color Accent = Color.FromHtml("#4fd4ff");
    public static readonly Color Accent2 = Color.FromHtml("#ff9a3c");
    public static readonly Color Good = Color.FromHtml("#7dff8a");
    public static readonly Color Bad = Color.FromHtml("#ff6a6a");
    public static readonly Color Gold = Color.FromHtml("#ffd76a");
    public static readonly Color HeadingColor = Color.FromHtml("#a9c4ff");

    /// <summary>
    /// Each SystemFont tries its names in order and uses the first one installed, so the look
    /// degrades gracefully on platforms without the first family.
    /// </summary>
    public static readonly Font Mono = new SystemFont { FontNames = new[] { "Consolas", "Cascadia Mono", "Courier New" } };
    public static readonly Font Sans = new SystemFont { FontNames = new[] { "Segoe UI", "Roboto", "Arial" } };
    public static readonly Font SansBold = new SystemFont { FontNames = new[] { "Segoe UI", "Roboto", "Arial" }, FontWeight = 700 };

    /// <summary>
    /// Horizontal padding is always four more than vertical: pad 8 gives 12 left and right and 8
    /// top and bottom. Border width and corner radius apply uniformly to every side and corner.
    /// </summary>
    static StyleBoxFlat Box(Color bg, Color border, int radius = 6, int borderW = 1, int pad = 8)
    {
        var sb = new StyleBoxFlat { BgColor = bg, BorderColor = border };
        sb.SetBorderWidthAll(borderW);
        sb.SetCornerRadiusAll(radius);
        sb.ContentMarginLeft = sb.ContentMarginRight = pad + 4;
        sb.ContentMarginTop = sb.ContentMarginBottom = pad;
        return sb;
    }

    public static Theme BuildTheme()
    {
        // Controls with no font override of their own fall back to this sans font at size 15.
        var t = new Theme { DefaultFont = Sans, DefaultFontSize = 15 };
        t.SetColor("font_color", "Label", Text);

        t.SetStylebox("panel", "PanelContainer", Box(Panel, Line, 10, 1, 14));
        t.SetStylebox("panel", "Panel", Box(Panel, Line, 10, 1, 14));

        // The three button-like types share the mono font and text colors; disabled text is the
        // normal text color at 40% opacity.
        foreach (var typ in new[] { "Button", "OptionButton", "CheckBox" })
        {
            t.SetFont("font", typ, Mono);
            t.SetFontSize("font_size", typ, 14);
            t.SetColor("font_color", typ, Text);
            t.SetColor("font_hover_color", typ, Colors.White);
            t.SetColor("font_pressed_color", typ, Colors.White);
            t.SetColor("font_disabled_color", typ, Text with { A = 0.4f });
        }

        // The accent fill grows more opaque with interaction: 0.06 normal, 0.16 hover, 0.26
        // pressed.
        t.SetStylebox("normal", "Button", Box(Accent with { A = 0.06f }, Line2, 6, 1, 8));
        t.SetStylebox("hover", "Button", Box(Accent with { A = 0.16f }, Accent, 6, 1, 8));
        t.SetStylebox("pressed", "Button", Box(Accent with { A = 0.26f }, Accent, 6, 1, 8));
        t.SetStylebox("disabled", "Button", Box(Accent with { A = 0.02f }, Line2 with { A = 0.3f }, 6, 1, 8));
        // An empty focus box means no focus outline is ever drawn over the button.
        t.SetStylebox("focus", "Button", new StyleBoxEmpty());

        t.SetStylebox("normal", "OptionButton", Box(new Color(0, 0, 0, 0.35f), Line2, 6, 1, 5));
        t.SetStylebox("hover", "OptionButton", Box(new Color(0, 0, 0, 0.45f), Accent, 6, 1, 5));
        t.SetStylebox("pressed", "OptionButton", Box(new Color(0, 0, 0, 0.45f), Accent, 6, 1, 5));
        t.SetStylebox("disabled", "OptionButton", Box(new Color(0, 0, 0, 0.2f), Line2 with { A = 0.3f }, 6, 1, 5));
        t.SetStylebox("focus", "OptionButton", new StyleBoxEmpty());

        t.SetStylebox("normal", "LineEdit", Box(new Color(0, 0, 0, 0.35f), Line2, 6, 1, 6));
        t.SetStylebox("focus", "LineEdit", Box(new Color(0, 0, 0, 0.45f), Accent, 6, 1, 6));
        t.SetFont("font", "LineEdit", Mono);
        t.SetColor("font_color", "LineEdit", Text);

        t.SetStylebox("normal", "RichTextLabel", new StyleBoxEmpty());
        t.SetColor("default_color", "RichTextLabel", Text);

        t.SetStylebox("panel", "PopupMenu", Box(Color.FromHtml("#0c1226"), Line2, 6, 1, 4));
        t.SetColor("font_color", "PopupMenu", Text);
        t.SetColor("font_hover_color", "PopupMenu", Colors.White);
        // The hover highlight has zero border width and pad 2, giving 6 pixels of horizontal and 2
        // of vertical padding.
        t.SetStylebox("hover", "PopupMenu", Box(Accent with { A = 0.2f }, new Color(0, 0, 0, 0), 4, 0, 2));

        t.SetStylebox("panel", "TooltipPanel", Box(Color.FromHtml("#0c1226"), Line2, 6, 1, 6));
        return t;
    }

    /// <summary>
    /// Both mono and bold write the same font override; bold is applied last, so it wins when both
    /// are true.
    /// </summary>
    public static Label Label(string text, int size = 15, Color? color = null, bool mono = false, bool bold = false)
    {
        var l = new Label { Text = text };
        l.AddThemeFontSizeOverride("font_size", size);
        if (color != null) l.AddThemeColorOverride("font_color", color.Value);
        if (mono) l.AddThemeFontOverride("font", Mono);
        if (bold) l.AddThemeFontOverride("font", SansBold);
        return l;
    }

    /// <summary>
    /// Headings are upper-cased, mono, size 14 and use HeadingColor unless another color is given.
    /// </summary>
    public static Label Heading(string text, Color? color = null) =>
        Label(text.ToUpperInvariant(), 14, color ?? HeadingColor, true);

    public static Button Button(string text, Action onPressed, bool primary = false, bool big = false)
    {
        // With focus disabled the button never takes keyboard focus, so it cannot keep a focused
        // look after a click.
        var b = new Button { Text = text, FocusMode = Control.FocusModeEnum.None };
        // Only normal, hover and pressed are overridden, so a disabled primary button still uses
        // the theme's disabled Button box.
        if (primary)
        {
            b.AddThemeStyleboxOverride("normal", Box(Color.FromHtml("#1d8fc0"), Color.FromHtml("#6fe0ff"), 6, 1, 8));
            b.AddThemeStyleboxOverride("hover", Box(Color.FromHtml("#28a8d8"), Color.FromHtml("#9fefff"), 6, 1, 8));
            b.AddThemeStyleboxOverride("pressed", Box(Color.FromHtml("#1778a8"), Color.FromHtml("#6fe0ff"), 6, 1, 8));
        }
        if (big) b.AddThemeFontSizeOverride("font_size", 17);
        if (big) b.CustomMinimumSize = new Vector2(0, 46);
        b.Pressed += onPressed;
        return b;
    }

    /// <summary>Small framed tag. Clickable if onPressed given.</summary>
    public static Control Tag(string text, Color color, Action onPressed = null)
    {
        // Without a callback the tag is flat and ignores the mouse, so clicks pass through to
        // whatever lies beneath it.
        var b = new Button { Text = text, FocusMode = Control.FocusModeEnum.None, Flat = onPressed == null, MouseFilter = onPressed == null ? Control.MouseFilterEnum.Ignore : Control.MouseFilterEnum.Stop };
        var sb = Box(new Color(color, 0.06f), new Color(color, 0.8f), 4, 1, 1);
        sb.ContentMarginLeft = sb.ContentMarginRight = 6;
        // One style box instance serves every state, so the tag looks the same whether hovered,
        // pressed or disabled.
        foreach (var st in new[] { "normal", "hover", "pressed", "disabled" })
            b.AddThemeStyleboxOverride(st, sb);
        b.AddThemeFontSizeOverride("font_size", 11);
        foreach (var c in new[] { "font_color", "font_hover_color", "font_pressed_color" })
            b.AddThemeColorOverride(c, color);
        if (onPressed != null) { b.Pressed += onPressed; b.TooltipText = "Click to switch"; }
        return b;
    }

    public static PanelContainer PanelOf(Control content, Color? bg = null)
    {
        var p = new PanelContainer();
        // Without bg the theme's panel box applies (radius 10, pad 14); with bg, the override uses
        // radius 8 and pad 8.
        if (bg != null)
            p.AddThemeStyleboxOverride("panel", Box(bg.Value, Line, 8, 1, 8));
        p.AddChild(content);
        return p;
    }

    /// <summary>
    /// Because sep comes before the params array, callers must pass sep explicitly to supply
    /// children, as in VBox(8, a, b).
    /// </summary>
    public static VBoxContainer VBox(int sep = 8, params Control[] children)
    {
        var v = new VBoxContainer();
        v.AddThemeConstantOverride("separation", sep);
        foreach (var c in children) v.AddChild(c);
        return v;
    }

    public static HBoxContainer HBox(int sep = 8, params Control[] children)
    {
        var h = new HBoxContainer();
        h.AddThemeConstantOverride("separation", sep);
        foreach (var c in children) h.AddChild(c);
        return h;
    }

    public static OptionButton Options(IEnumerable<string> items, int selected, Action<int> onSelect, bool enabled = true)
    {
        var o = new OptionButton { FocusMode = Control.FocusModeEnum.None, Disabled = !enabled };
        foreach (var it in items) o.AddItem(it);
        // The handler is attached after Selected is set, so the initial value never reaches
        // onSelect; the signal's long index is cast to int.
        o.Selected = selected;
        o.ItemSelected += i => onSelect((int)i);
        return o;
    }

    public static void Clear(Node n)
    {
        // GetChildren returns a snapshot, so removing while looping is fine. RemoveChild detaches
        // each child at once, so the node is empty immediately, while QueueFree defers deletion to
        // the end of the frame.
        foreach (var c in n.GetChildren()) { n.RemoveChild(c); c.QueueFree(); }
    }

    public static Control Spacer(float w = 0, float h = 0, bool expand = false)
    {
        var c = new Control { CustomMinimumSize = new Vector2(w, h) };
        // Expand affects only width, so an expanding spacer pushes siblings apart in an HBox but
        // keeps its fixed minimum height.
        if (expand) c.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        return c;
    }
}
