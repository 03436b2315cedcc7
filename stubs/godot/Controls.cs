// Stand-in for the Godot engine: the UI controls the game builds. Controls keep their state and
// raise their C# events where the engine emits the signal: on user input (EmitSignal with the
// signal's name) and on the property sets that emit in the engine. There is no layout engine: a
// Control's Size comes from its anchors preset against the window, else its minimum size.
namespace Godot;

public enum HorizontalAlignment { Left, Center, Right, Fill }

public partial class TextServer : GodotObject
{
    public enum AutowrapMode { Off, Arbitrary, Word, WordSmart }
}

public partial class Control : CanvasItem
{
    public enum LayoutPreset
    {
        TopLeft, TopRight, BottomLeft, BottomRight, CenterLeft, CenterTop, CenterRight, CenterBottom, Center,
        LeftWide, TopWide, RightWide, BottomWide, VcenterWide, HcenterWide, FullRect,
    }
    public enum LayoutPresetMode { Minsize, KeepWidth, KeepHeight, KeepSize }
    public enum MouseFilterEnum { Stop, Pass, Ignore }
    public enum FocusModeEnum { None, Click, All }
    public enum GrowDirection { Begin, End, Both }
    [Flags] public enum SizeFlags { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3, ShrinkCenter = 4, ShrinkEnd = 8 }

    private Vector2 _span;
    /// <summary>
    /// One map holds every kind of override, keyed by name only, so in this stub a color and a
    /// constant under the same name overwrite each other; Godot keeps a separate table for each
    /// kind.
    /// </summary>
    private readonly Dictionary<string, object> _overrides = [];

    public Vector2 Position { get; set; }
    public Vector2 CustomMinimumSize { get; set; }
    public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
    public MouseFilterEnum MouseFilter { get; set; } = MouseFilterEnum.Stop;
    public FocusModeEnum FocusMode { get; set; } = FocusModeEnum.None;
    public GrowDirection GrowHorizontal { get; set; } = GrowDirection.End;
    public string TooltipText { get; set; } = "";
    public Theme? Theme { get; set; }

    public Vector2 Size
    {
        get
        {
            var window = Tree?.WindowSize ?? new Vector2I(1280, 720);
            return new(Math.Max(CustomMinimumSize.X, _span.X * window.X), Math.Max(CustomMinimumSize.Y, _span.Y * window.Y));
        }
    }

    public event Action? FocusExited;

    /// <summary>
    /// Only records whether the preset spans the width or the height, for Size; resizeMode and
    /// margin are ignored and neither Position nor any offset changes, unlike Godot, which sets the
    /// preset's anchors and offsets.
    /// </summary>
    public void SetAnchorsAndOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0)
    {
        bool wide = preset is LayoutPreset.FullRect or LayoutPreset.TopWide or LayoutPreset.BottomWide or LayoutPreset.HcenterWide;
        bool tall = preset is LayoutPreset.FullRect or LayoutPreset.LeftWide or LayoutPreset.RightWide or LayoutPreset.VcenterWide;
        _span = new(wide ? 1 : 0, tall ? 1 : 0);
    }

    public void AddThemeFontSizeOverride(string name, int fontSize) => _overrides[name] = fontSize;
    public void AddThemeColorOverride(string name, Color color) => _overrides[name] = color;
    public void AddThemeFontOverride(string name, Font font) => _overrides[name] = font;
    public void AddThemeStyleboxOverride(string name, StyleBox stylebox) => _overrides[name] = stylebox;
    public void AddThemeConstantOverride(string name, int constant) => _overrides[name] = constant;

    public bool HasFocus() => Tree?.Focus == this;

    public void GrabFocus()
    {
        if (FocusMode == FocusModeEnum.None || Tree == null || HasFocus()) return;
        Tree.Focus?.ReleaseFocus();
        Tree.Focus = this;
    }

    public void ReleaseFocus()
    {
        if (!HasFocus()) return;
        Tree!.Focus = null;
        FocusExited?.Invoke();
    }

    internal override bool OnSignal(string signal, Variant[] args)
    {
        if (signal != "focus_exited") return false;
        FocusExited?.Invoke();
        return true;
    }
}

public partial class Container : Control { }
public partial class BoxContainer : Container
{
    public enum AlignmentMode { Begin, Center, End }
    public AlignmentMode Alignment { get; set; }
}
public partial class VBoxContainer : BoxContainer { }
public partial class HBoxContainer : BoxContainer { }
public partial class MarginContainer : Container { }
public partial class PanelContainer : Container { }

public partial class ScrollContainer : Container
{
    public enum ScrollMode { Disabled, Auto, ShowAlways, ShowNever, Reserve }
    public ScrollMode HorizontalScrollMode { get; set; } = ScrollMode.Auto;
}

public partial class ColorRect : Control
{
    public Color Color { get; set; } = Colors.White;
}

public partial class Label : Control
{
    public string Text { get; set; } = "";
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public TextServer.AutowrapMode AutowrapMode { get; set; }
}

public partial class RichTextLabel : Control
{
    public string Text { get; set; } = "";
    public bool BbcodeEnabled { get; set; }
    public bool FitContent { get; set; }
    public bool ScrollActive { get; set; } = true;
}

public partial class BaseButton : Control
{
    private bool _pressed;

    public BaseButton() => FocusMode = FocusModeEnum.All;

    public bool Disabled { get; set; }
    public bool ToggleMode { get; set; }

    /// <summary>Setting it in toggle mode emits toggled, as the engine does.</summary>
    public bool ButtonPressed
    {
        get => _pressed;
        set
        {
            if (!ToggleMode || value == _pressed) return;
            _pressed = value;
            Toggled?.Invoke(value);
        }
    }

    public event Action? Pressed;
    public event Action<bool>? Toggled;

    public void SetPressedNoSignal(bool pressed) { if (ToggleMode) _pressed = pressed; }

    internal override bool OnSignal(string signal, Variant[] args)
    {
        switch (signal)
        {
            case "pressed": Pressed?.Invoke(); return true;
            case "toggled": Toggled?.Invoke((bool)args[0]); return true;
        }
        return base.OnSignal(signal, args);
    }
}

public partial class Button : BaseButton
{
    public string Text { get; set; } = "";
    public bool Flat { get; set; }
}

public partial class CheckBox : Button
{
    public CheckBox() => ToggleMode = true;
}

public partial class OptionButton : Button
{
    private readonly List<string> _items = [];

    public int Selected { get; set; } = -1;
    public event Action<long>? ItemSelected;

    /// <summary>
    /// The id argument is ignored here, whereas Godot stores it for each item.
    /// </summary>
    public void AddItem(string label, int id = -1)
    {
        _items.Add(label);
        // The engine selects the first item added.
        if (Selected < 0) Selected = 0;
    }

    public string GetItemText(int idx) => _items[idx];

    internal override bool OnSignal(string signal, Variant[] args)
    {
        if (signal != "item_selected") return base.OnSignal(signal, args);
        ItemSelected?.Invoke((long)args[0]);
        return true;
    }
}

public partial class LineEdit : Control
{
    private string _text = "";

    public LineEdit() => FocusMode = FocusModeEnum.All;

    /// <summary>Setting it emits nothing, keeps to MaxLength and puts the caret at the end.</summary>
    public string Text
    {
        get => _text;
        set
        {
            _text = MaxLength > 0 && value.Length > MaxLength ? value[..MaxLength] : value;
            CaretColumn = _text.Length;
        }
    }
    public string PlaceholderText { get; set; } = "";
    public int MaxLength { get; set; }
    public bool Secret { get; set; }
    public int CaretColumn { get; set; }

    public event Action<string>? TextChanged;
    public event Action<string>? TextSubmitted;

    internal override bool OnSignal(string signal, Variant[] args)
    {
        switch (signal)
        {
            case "text_changed": TextChanged?.Invoke((string)args[0]); return true;
            case "text_submitted": TextSubmitted?.Invoke((string)args[0]); return true;
        }
        return base.OnSignal(signal, args);
    }
}

public partial class Range : Control
{
    private double _value;

    public double MinValue { get; set; }
    public double MaxValue { get; set; } = 100;
    public double Step { get; set; } = 1;

    /// <summary>Setting it keeps to the range and step, and emits value_changed on a change.</summary>
    public double Value
    {
        get => _value;
        set
        {
            double v = Fit(value);
            if (v == _value) return;
            _value = v;
            ValueChanged?.Invoke(v);
        }
    }

    public event Action<double>? ValueChanged;

    public void SetValueNoSignal(double value) => _value = Fit(value);

    private double Fit(double v)
    {
        if (Step > 0) v = MinValue + Math.Round((v - MinValue) / Step) * Step;
        return Math.Clamp(v, MinValue, MaxValue);
    }

    internal override bool OnSignal(string signal, Variant[] args)
    {
        if (signal != "value_changed") return base.OnSignal(signal, args);
        ValueChanged?.Invoke((double)args[0]);
        return true;
    }
}

public partial class HSlider : Range
{
    public HSlider() => FocusMode = FocusModeEnum.All;
}
