// Stand-in for the Godot engine: its math value types, with the members the game uses.
namespace Godot;

public struct Vector2 : IEquatable<Vector2>
{
    public float X, Y;
    public Vector2(float x, float y) { X = x; Y = y; }
    public static Vector2 Zero => new(0, 0);
    public static Vector2 One => new(1, 1);

    public readonly float Length() => MathF.Sqrt(X * X + Y * Y);
    public readonly float LengthSquared() => X * X + Y * Y;
    public readonly float Angle() => MathF.Atan2(Y, X);
    public readonly Vector2 Normalized() { float l = Length(); return l == 0 ? Zero : new(X / l, Y / l); }
    public readonly Vector2 Orthogonal() => new(Y, -X);
    public readonly Vector2 Rotated(float angle)
    {
        float c = MathF.Cos(angle), s = MathF.Sin(angle);
        return new(X * c - Y * s, X * s + Y * c);
    }

    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator -(Vector2 a) => new(-a.X, -a.Y);
    public static Vector2 operator *(Vector2 a, float s) => new(a.X * s, a.Y * s);
    public static Vector2 operator *(float s, Vector2 a) => new(a.X * s, a.Y * s);
    public static Vector2 operator *(Vector2 a, Vector2 b) => new(a.X * b.X, a.Y * b.Y);
    public static Vector2 operator /(Vector2 a, float s) => new(a.X / s, a.Y / s);
    public static bool operator ==(Vector2 a, Vector2 b) => a.X == b.X && a.Y == b.Y;
    public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
    public readonly bool Equals(Vector2 o) => this == o;
    public override readonly bool Equals(object? o) => o is Vector2 v && this == v;
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"({X}, {Y})";
}

public struct Vector2I
{
    public int X, Y;
    public Vector2I(int x, int y) { X = x; Y = y; }
}

public struct Rect2
{
    public Vector2 Position, Size;
    public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
    public Rect2(float x, float y, float width, float height) : this(new(x, y), new(width, height)) { }
}

public struct Transform2D
{
    public Vector2 X, Y, Origin;
    public Transform2D(Vector2 x, Vector2 y, Vector2 origin) { X = x; Y = y; Origin = origin; }
    public static Transform2D Identity => new(new(1, 0), new(0, 1), Vector2.Zero);
    /// <summary>This transform rotated about the parent's origin.</summary>
    public readonly Transform2D Rotated(float angle) => new(X.Rotated(angle), Y.Rotated(angle), Origin.Rotated(angle));
    public static Vector2 operator *(Transform2D t, Vector2 v) => t.X * v.X + t.Y * v.Y + t.Origin;
}

public struct Color
{
    public float R, G, B, A;
    public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
    public Color(Color c, float a) : this(c.R, c.G, c.B, a) { }
    /// <summary>
    /// Only hex codes are accepted here, and anything else throws ArgumentException; Godot's
    /// constructor also takes named colors such as "red".
    /// </summary>
    public Color(string code) => this = FromHtml(code);

    /// <summary>"#rgb", "#rgba", "#rrggbb" or "#rrggbbaa", the '#' optional.</summary>
    public static Color FromHtml(ReadOnlySpan<char> rgba)
    {
        var s = rgba.TrimStart('#').ToString();
        if (s.Length is 3 or 4) s = string.Concat(s.Select(c => $"{c}{c}"));
        if (s.Length is not (6 or 8)) throw new ArgumentException("Invalid color code: " + rgba.ToString());
        float Part(int i) => Convert.ToInt32(s.Substring(i * 2, 2), 16) / 255f;
        return new(Part(0), Part(1), Part(2), s.Length == 8 ? Part(3) : 1f);
    }

    public static Color FromHsv(float hue, float saturation, float value, float alpha = 1f)
    {
        float h = (hue - MathF.Floor(hue)) * 6f;
        int i = (int)h % 6;
        float f = h - MathF.Floor(h);
        float p = value * (1 - saturation), q = value * (1 - saturation * f), t = value * (1 - saturation * (1 - f));
        return i switch
        {
            0 => new(value, t, p, alpha), 1 => new(q, value, p, alpha), 2 => new(p, value, t, alpha),
            3 => new(p, q, value, alpha), 4 => new(t, p, value, alpha), _ => new(value, p, q, alpha),
        };
    }

    public readonly Color Lerp(Color to, float weight) =>
        new(R + (to.R - R) * weight, G + (to.G - G) * weight, B + (to.B - B) * weight, A + (to.A - A) * weight);
    public override readonly string ToString() => $"({R}, {G}, {B}, {A})";
}

public static class Colors
{
    public static Color White => new(1, 1, 1);
    public static Color Black => new(0, 0, 0);
}

public static class Mathf
{
    public const float Pi = MathF.PI, Tau = MathF.PI * 2;
    public static float Sin(float s) => MathF.Sin(s);
    public static float Cos(float s) => MathF.Cos(s);
    public static float Exp(float s) => MathF.Exp(s);
    public static float Abs(float s) => Math.Abs(s);
    public static float Min(float a, float b) => Math.Min(a, b);
    public static float Max(float a, float b) => Math.Max(a, b);
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static float DbToLinear(float db) => MathF.Exp(db * 0.115129255f);
    public static float LinearToDb(float linear) => MathF.Log(linear) * 8.685889638f;
}
