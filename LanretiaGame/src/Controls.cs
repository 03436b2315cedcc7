using Godot;
using Lanretia.Core.Sim;

namespace Lanretia.Game;

/// <summary>
/// Ship input from the keyboard and gamepads. The actions are registered in code (no edits to
/// project.godot). The bitmask is rebuilt every frame:
///   bit0 left · bit1 right · bit2 thrust · bit3 fire · bit4 special.
/// </summary>
public static class Controls
{
    public const string Thrust = "sf_thrust";
    public const string Left = "sf_left";
    public const string Right = "sf_right";
    public const string Fire = "sf_fire";
    public const string Special = "sf_special";

    /// <summary>On only while a match runs.</summary>
    public static bool Enabled { get; set; }

    public static void RegisterDefaults()
    {
        // The shoulder buttons L1/R1 (indices 9/10) are second bindings for special and fire.
        Add(Thrust, Key.W, Key.Up, JoyButton.DpadUp, JoyButton.Y, JoyAxis.LeftY, -1, JoyAxis.TriggerRight, 1);
        Add(Left, Key.A, Key.Left, JoyButton.DpadLeft, null, JoyAxis.LeftX, -1);
        Add(Right, Key.D, Key.Right, JoyButton.DpadRight, null, JoyAxis.LeftX, 1);
        Add(Fire, Key.Space, Key.J, JoyButton.A, JoyButton.RightShoulder);
        Add(Special, Key.Shift, Key.K, JoyButton.B, JoyButton.LeftShoulder, JoyAxis.TriggerLeft, 1);
    }

    private static void Add(string action, Key k1, Key k2, JoyButton b1, JoyButton? b2, JoyAxis? axis = null, float axisDir = 0,
        JoyAxis? axis2 = null, float axisDir2 = 0)
    {
        // Existing actions are left as they are, so repeated calls never stack duplicate events,
        // and bindings defined elsewhere for these names win.
        if (InputMap.HasAction(action))
            return;
        // The 0.45 deadzone means half-pressed triggers and small stick drift do not register as
        // pressed.
        InputMap.AddAction(action, 0.45f);
        InputMap.ActionAddEvent(action, new InputEventKey { PhysicalKeycode = k1 });
        InputMap.ActionAddEvent(action, new InputEventKey { PhysicalKeycode = k2 });
        InputMap.ActionAddEvent(action, new InputEventJoypadButton { ButtonIndex = b1 });
        if (b2 is { } jb2)
            InputMap.ActionAddEvent(action, new InputEventJoypadButton { ButtonIndex = jb2 });
        if (axis is { } ax)
            InputMap.ActionAddEvent(action, new InputEventJoypadMotion { Axis = ax, AxisValue = axisDir });
        if (axis2 is { } ax2)
            InputMap.ActionAddEvent(action, new InputEventJoypadMotion { Axis = ax2, AxisValue = axisDir2 });
    }

    /// <summary>
    /// The simulation's Buttons flags, which match the layout in the class summary and stay
    /// distinct powers of two for the OR in Current().
    /// </summary>
    private static readonly (string, int)[] Map =
    {
        (Thrust, Buttons.Thrust), (Left, Buttons.Left), (Right, Buttons.Right), (Fire, Buttons.Weapon), (Special, Buttons.Special),
    };

    private static int Current()
    {
        int mask = 0;
        foreach (var (action, bit) in Map)
        {
            if (Input.IsActionPressed(action))
                mask |= bit;
        }
        return mask;
    }

    private static int _latched;

    /// <summary>Called on every frame, so even a very short press is caught.</summary>
    public static void Latch()
    {
        if (Enabled)
            _latched |= Current();
    }

    /// <summary>Read on every simulation frame (24 a second): merges the held keys with the latch,
    /// then clears the latch. Independent of the display frame rate.</summary>
    public static int Sample()
    {
        if (!Enabled)
        {
            // The latch is cleared outside a match so presses from before the match cannot leak into
            // the first tick once Enabled turns back on.
            _latched = 0;
            return 0;
        }
        // A press that started and ended between two ticks survives only in the latch, and a key
        // still held shows up through Current() even if no frame latched it.
        var m = _latched | Current();
        _latched = 0;
        // Holding both steering directions cancels steering: bits 0 and 1 are cleared together, so
        // 7 (left, right, thrust) becomes 4 and thrust, fire and special still pass.
        if ((m & Buttons.Left) != 0 && (m & Buttons.Right) != 0)
            m &= ~(Buttons.Left | Buttons.Right);
        return m;
    }
}
