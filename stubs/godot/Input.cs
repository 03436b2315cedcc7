// Stand-in for the Godot engine's input: the action map and each game's action state. There is
// no keyboard or gamepad; hooks and tests press actions or hand key events to _UnhandledInput.
namespace Godot;

public enum Key : long
{
    None = 0, Space = 32, Key0 = 48, Key1, Key2, Key3, Key4, Key5, Key6, Key7, Key8, Key9,
    A = 65, D = 68, J = 74, K = 75, W = 87,
    Escape = 4194305, Enter = 4194309, KpEnter = 4194310, Left = 4194319, Up = 4194320, Right = 4194321, Shift = 4194325,
}

public enum JoyButton : long { A = 0, B = 1, Y = 3, LeftShoulder = 9, RightShoulder = 10, DpadUp = 11, DpadLeft = 13, DpadRight = 14 }
public enum JoyAxis : long { LeftX = 0, LeftY = 1, TriggerLeft = 4, TriggerRight = 5 }

public partial class InputEvent : Resource { }

public partial class InputEventKey : InputEvent
{
    public Key PhysicalKeycode { get; set; }
    public bool Pressed { get; set; }
    public bool Echo { get; set; }
}

public partial class InputEventJoypadButton : InputEvent
{
    public JoyButton ButtonIndex { get; set; }
}

public partial class InputEventJoypadMotion : InputEvent
{
    public JoyAxis Axis { get; set; }
    public float AxisValue { get; set; }
}

public static class InputMap
{
    private static readonly Dictionary<string, List<InputEvent>> Actions = [];
    public static bool HasAction(string action) { lock (Actions) return Actions.ContainsKey(action); }
    /// <summary>
    /// The deadzone argument is ignored in this stub, while Godot stores it with the action; an
    /// existing name is kept quietly here.
    /// </summary>
    public static void AddAction(string action, float deadzone = 0.5f) { lock (Actions) Actions.TryAdd(action, []); }
    /// <summary>
    /// An action that was never added throws KeyNotFoundException here, where Godot reports an
    /// error and returns.
    /// </summary>
    public static void ActionAddEvent(string action, InputEvent @event) { lock (Actions) Actions[action].Add(@event); }
}

public static class Input
{
    private static Dictionary<string, float> State => SceneTree.Current!.Pressed;
    public static bool IsActionPressed(string action, bool exactMatch = false) => State.ContainsKey(action);
    public static void ActionPress(string action, float strength = 1f) => State[action] = strength;
    public static void ActionRelease(string action) => State.Remove(action);
}
