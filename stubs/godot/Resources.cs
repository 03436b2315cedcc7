// Stand-in for the Godot engine: resources (fonts, themes, style boxes, textures, materials,
// images), resource loading and the GD helpers. They keep what they are given; nothing renders.
using System.IO.Compression;

namespace Godot;

public partial class Resource : RefCounted { }

public partial class Font : Resource
{
    /// <summary>No text shaping here: an estimate of 0.6 em a character.</summary>
    public Vector2 GetStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16)
        => new(text.Length * fontSize * 0.6f, fontSize);
}

public partial class SystemFont : Font
{
    public string[] FontNames { get; set; } = [];
    public int FontWeight { get; set; } = 400;
}

public partial class Theme : Resource
{
    private readonly Dictionary<(string, string), object> _items = [];
    public Font? DefaultFont { get; set; }
    public int DefaultFontSize { get; set; }
    public void SetColor(string name, string themeType, Color color) => _items[(name, themeType)] = color;
    public void SetStylebox(string name, string themeType, StyleBox texture) => _items[(name, themeType)] = texture;
    public void SetFont(string name, string themeType, Font font) => _items[(name, themeType)] = font;
    public void SetFontSize(string name, string themeType, int fontSize) => _items[(name, themeType)] = fontSize;
}

public partial class StyleBox : Resource
{
    public float ContentMarginLeft { get; set; }
    public float ContentMarginRight { get; set; }
    public float ContentMarginTop { get; set; }
    public float ContentMarginBottom { get; set; }
}

public partial class StyleBoxEmpty : StyleBox { }

public partial class StyleBoxFlat : StyleBox
{
    public Color BgColor { get; set; }
    public Color BorderColor { get; set; }
    /// <summary>
    /// A single width for all four sides, readable only through this property; Godot keeps a width
    /// per side, which SetBorderWidthAll sets together. CornerRadius is kept the same way.
    /// </summary>
    public int BorderWidth { get; private set; }
    public int CornerRadius { get; private set; }
    public void SetBorderWidthAll(int width) => BorderWidth = width;
    public void SetCornerRadiusAll(int radius) => CornerRadius = radius;
}

public partial class Material : Resource { }

public partial class CanvasItemMaterial : Material
{
    public enum BlendModeEnum { Mix, Add, Sub, Mul, PremultAlpha }
    public BlendModeEnum BlendMode { get; set; }
}

public partial class Gradient : Resource
{
    public float[] Offsets { get; set; } = [];
    public Color[] Colors { get; set; } = [];
}

public partial class Texture2D : Resource
{
    public virtual int GetWidth() => 0;
    public virtual int GetHeight() => 0;
}

public partial class GradientTexture2D : Texture2D
{
    public enum FillEnum { Linear, Radial, Square }
    public Gradient? Gradient { get; set; }
    public int Width { get; set; } = 64;
    public int Height { get; set; } = 64;
    public FillEnum Fill { get; set; }
    public Vector2 FillFrom { get; set; }
    public Vector2 FillTo { get; set; } = new(1, 0);
    public override int GetWidth() => Width;
    public override int GetHeight() => Height;
}

public partial class ViewportTexture : Texture2D
{
    private readonly Viewport _viewport;
    internal ViewportTexture(Viewport viewport) => _viewport = viewport;
    public override int GetWidth() => (int)_viewport.GetVisibleRect().Size.X;
    public override int GetHeight() => (int)_viewport.GetVisibleRect().Size.Y;
    /// <summary>No renderer: the frame is blank, at the viewport's size.</summary>
    public Image GetImage() => new(GetWidth(), GetHeight());
}

public partial class Image : Resource
{
    /// <summary>
    /// Only the size is kept, with no pixel data. SavePng therefore writes an image of zero bytes,
    /// transparent black at that size, where Godot writes the image's real pixels.
    /// </summary>
    private readonly int _width, _height;
    internal Image(int width, int height) { _width = width; _height = height; }

    /// <summary>Writes the image as an 8-bit RGBA PNG.</summary>
    public Error SavePng(string path)
    {
        try
        {
            using var file = File.Create(ProjectSettings.GlobalizePath(path));
            file.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
            var header = new byte[13];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, _width);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), _height);
            header[8] = 8; header[9] = 6;
            Chunk(file, "IHDR", header);
            var pixels = new MemoryStream();
            using (var z = new ZLibStream(pixels, CompressionLevel.Fastest, true))
                for (int y = 0; y < _height; y++) z.Write(new byte[1 + _width * 4]);   // filter 0, then the row
            Chunk(file, "IDAT", pixels.ToArray());
            Chunk(file, "IEND", []);
            return Error.Ok;
        }
        catch (IOException) { return Error.FileCantWrite; }
        catch (UnauthorizedAccessException) { return Error.FileCantWrite; }
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var head = new byte[8];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(head, data.Length);
        System.Text.Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
        s.Write(head);
        s.Write(data);
        uint crc = 0xFFFFFFFF;
        foreach (byte b in head.AsSpan(4).ToArray().Concat(data))
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        var tail = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(tail, ~crc);
        s.Write(tail);
    }
}

public static class ResourceLoader
{
    /// <summary>There is no importer here, so only files that are there count.</summary>
    public static bool Exists(string path, string typeHint = "") => File.Exists(ProjectSettings.GlobalizePath(path));
}

public static class GD
{
    public static void Print(string what) => Console.WriteLine(what);
    public static void Print(params object[] what) => Console.WriteLine(string.Concat(what));
    public static int RandRange(int from, int to) => Random.Shared.Next(from, to + 1);
    public static double RandRange(double from, double to) => from + Random.Shared.NextDouble() * (to - from);
    /// <summary>No importer: like the engine on a resource it cannot load, this gives null.</summary>
    public static T? Load<T>(string path) where T : class => null;
}
