// Stand-in for the Godot engine: the OS, clock and display singletons, the config file and the
// file and folder access, over real files. user:// is a folder under the user's data folder, or
// the folder that GODOT_USER_DIR names.
using System.Globalization;
using System.Text;

namespace Godot;

public static class OS
{
    public static string[] GetCmdlineUserArgs() => SceneTree.Current?.UserArgs ?? [];
    /// <summary>
    /// Always true here, whereas the engine answers true only in the editor and in debug builds.
    /// </summary>
    public static bool IsDebugBuild() => true;
}

/// <summary>The clock of the tree that runs this frame, advanced by the host's frame loop.</summary>
public static class Time
{
    /// <summary>
    /// Reads the current tree's frame clock, or 0 with no tree, whereas the engine's ticks are real
    /// time since startup.
    /// </summary>
    public static ulong GetTicksUsec() => SceneTree.Current?.Usec ?? 0;
    public static ulong GetTicksMsec() => GetTicksUsec() / 1000;
}

public static class DisplayServer
{
    /// <summary>
    /// windowId is ignored and with no current tree this throws; the engine sizes the window with
    /// that id.
    /// </summary>
    public static void WindowSetSize(Vector2I size, int windowId = 0) => SceneTree.Current!.WindowSize = size;
}

public static class ProjectSettings
{
    public static string GlobalizePath(string path)
    {
        if (path.StartsWith("user://"))
        {
            string dir = Environment.GetEnvironmentVariable("GODOT_USER_DIR") is { Length: > 0 } d ? d
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "starfray");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, path["user://".Length..]);
        }
        return path.StartsWith("res://") ? Path.Combine(AppContext.BaseDirectory, path["res://".Length..]) : path;
    }
}

/// <summary>Sections of key=value lines in the engine's text form for the values the game keeps:
/// booleans, numbers, strings and string arrays.</summary>
public partial class ConfigFile : RefCounted
{
    private readonly Dictionary<string, Dictionary<string, Variant>> _sections = [];

    public Variant GetValue(string section, string key, Variant @default = default)
        => _sections.TryGetValue(section, out var s) && s.TryGetValue(key, out var v) ? v : @default;

    public void SetValue(string section, string key, Variant value)
    {
        if (!_sections.TryGetValue(section, out var s)) _sections[section] = s = [];
        s[key] = value;
    }

    public Error Save(string path)
    {
        var sb = new StringBuilder();
        foreach (var (name, keys) in _sections)
        {
            sb.Append('[').Append(name).Append("]\n\n");
            foreach (var (key, v) in keys) sb.Append(key).Append('=').Append(Encode(v.Value)).Append('\n');
            sb.Append('\n');
        }
        try { File.WriteAllText(ProjectSettings.GlobalizePath(path), sb.ToString()); return Error.Ok; }
        catch (IOException) { return Error.FileCantWrite; }
    }

    public Error Load(string path)
    {
        string file = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(file)) return Error.FileNotFound;
        _sections.Clear();
        string section = "";
        foreach (var raw in File.ReadAllLines(file))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == ';') continue;
            if (line[0] == '[' && line[^1] == ']') { section = line[1..^1]; continue; }
            int eq = line.IndexOf('=');
            if (eq <= 0 || Decode(line[(eq + 1)..].Trim()) is not { } value) return Error.ParseError;
            SetValue(section, line[..eq].Trim(), value);
        }
        return Error.Ok;
    }

    private static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"";

    private static string Encode(object? v) => v switch
    {
        bool b => b ? "true" : "false",
        long n => n.ToString(CultureInfo.InvariantCulture),
        double d => d == Math.Floor(d) && Math.Abs(d) < 1e15 ? d.ToString("0.0", CultureInfo.InvariantCulture) : d.ToString("R", CultureInfo.InvariantCulture),
        string s => Quote(s),
        string[] a => "PackedStringArray(" + string.Join(", ", a.Select(Quote)) + ")",
        _ => "null",
    };

    private static Variant? Decode(string text)
    {
        if (text == "true") return true;
        if (text == "false") return false;
        if (text.StartsWith('"')) return Strings(text) is [var only] ? only : null;
        if (text.StartsWith("PackedStringArray(") && text.EndsWith(')')) return Strings(text["PackedStringArray(".Length..^1]);
        if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long n)) return n;
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return d;
        return null;
    }

    /// <summary>The quoted strings in a comma-separated list, unescaped.</summary>
    private static string[] Strings(string text)
    {
        var list = new List<string>();
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] != '"') continue;
            var sb = new StringBuilder();
            for (i++; i < text.Length && text[i] != '"'; i++)
                sb.Append(text[i] == '\\' && i + 1 < text.Length ? text[++i] switch { 'n' => '\n', var c => c } : text[i]);
            list.Add(sb.ToString());
        }
        return [.. list];
    }
}

public partial class FileAccess : RefCounted
{
    [Flags] public enum ModeFlags { Read = 1, Write = 2, ReadWrite = 3, WriteRead = 7 }

    private readonly FileStream _stream;
    private FileAccess(FileStream stream) => _stream = stream;

    public static bool FileExists(string path) => File.Exists(ProjectSettings.GlobalizePath(path));
    public static string GetFileAsString(string path)
    {
        try { return File.ReadAllText(ProjectSettings.GlobalizePath(path)); }
        catch (IOException) { return ""; }
    }

    /// <summary>
    /// Only IOException gives null, so a path refused for permission throws
    /// UnauthorizedAccessException here, where the engine returns null.
    /// </summary>
    public static FileAccess? Open(string path, ModeFlags flags)
    {
        try
        {
            var file = ProjectSettings.GlobalizePath(path);
            return new(flags == ModeFlags.Read ? File.OpenRead(file)
                : new FileStream(file, flags == ModeFlags.ReadWrite ? FileMode.Open : FileMode.Create, System.IO.FileAccess.ReadWrite));
        }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// Always returns true here, since a failed write throws instead of giving the engine's false.
    /// </summary>
    public bool StoreString(string @string)
    {
        _stream.Write(Encoding.UTF8.GetBytes(@string));
        return true;
    }

    public void Close() => _stream.Dispose();
    protected override void Dispose(bool disposing) => _stream.Dispose();
}

public partial class DirAccess : RefCounted
{
    public static Error MakeDirRecursiveAbsolute(string path)
    {
        try { Directory.CreateDirectory(ProjectSettings.GlobalizePath(path)); return Error.Ok; }
        catch (IOException) { return Error.CantCreate; }
    }
}
