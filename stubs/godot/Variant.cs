// Stand-in for the Godot engine: Variant, Callable, Error and the typed array the game meets.
using System.Globalization;

namespace Godot;

/// <summary>
/// Only some of the engine's error codes are declared, with the engine's numeric values.
/// </summary>
public enum Error
{
    Ok = 0, Failed = 1, Unavailable = 2, FileNotFound = 7, FileCantOpen = 12, FileCantWrite = 13,
    CantCreate = 20, CantConnect = 25, InvalidParameter = 31, ParseError = 43,
}

/// <summary>A boxed engine value; converts to and from the plain types the game stores.</summary>
public readonly struct Variant
{
    internal readonly object? Value;
    private Variant(object? value) => Value = value;

    public static implicit operator Variant(bool v) => new(v);
    public static implicit operator Variant(int v) => new((long)v);
    public static implicit operator Variant(long v) => new(v);
    public static implicit operator Variant(float v) => new((double)v);
    public static implicit operator Variant(double v) => new(v);
    public static implicit operator Variant(string v) => new(v);
    public static implicit operator Variant(string[] v) => new(v);

    public static explicit operator bool(Variant v) => Convert.ToBoolean(v.Value, CultureInfo.InvariantCulture);
    public static explicit operator int(Variant v) => Convert.ToInt32(v.Value, CultureInfo.InvariantCulture);
    public static explicit operator long(Variant v) => Convert.ToInt64(v.Value, CultureInfo.InvariantCulture);
    public static explicit operator float(Variant v) => Convert.ToSingle(v.Value, CultureInfo.InvariantCulture);
    public static explicit operator double(Variant v) => Convert.ToDouble(v.Value, CultureInfo.InvariantCulture);
    public static explicit operator string(Variant v) => v.Value as string ?? Convert.ToString(v.Value, CultureInfo.InvariantCulture) ?? "";

    public string[] AsStringArray() => Value as string[] ?? [];
    public override string ToString() => (string)this;
}

public readonly struct Callable
{
    private readonly Action? _action;
    private Callable(Action action) => _action = action;
    public static Callable From(Action action) => new(action);
    public void Call() => _action?.Invoke();
}
