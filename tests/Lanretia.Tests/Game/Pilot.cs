using Godot;
using Lanretia.Game;

namespace Lanretia.Tests.Game;

/// <summary>
/// One game on the engine stand-in, joined as the host joins it: a scene tree with Main at its
/// root, frames stepped on the tree's own clock, user input through signals and key events.
/// user:// is a temporary folder (GODOT_USER_DIR).
/// </summary>
internal sealed class Pilot
{
    public readonly SceneTree Tree;
    public readonly Main Main;
    public readonly string UserDir;

    private Pilot(string? userDir, string[] args)
    {
        UserDir = userDir ?? Directory.CreateTempSubdirectory("starfray-").FullName;
        Environment.SetEnvironmentVariable("GODOT_USER_DIR", UserDir);
        Tree = new SceneTree(args);
        Tree._Initialize();
        Main = new Main();
        Tree.Root.AddChild(Main);
    }

    public Pilot(params string[] args) : this(null, args) { }

    /// <summary>A new start of the game on the same user:// folder.</summary>
    public static Pilot Again(string userDir) => new(userDir, []);

    /// <summary>One frame; true once the game asked to quit.</summary>
    public bool Step(double dt = 1 / 60.0) => Tree._Process(dt);

    /// <summary>Steps until done holds, for at most the given seconds of game time.</summary>
    public bool Until(Func<bool> done, double seconds = 5, double dt = 1 / 60.0)
    {
        for (double t = 0; t < seconds && !done(); t += dt) Step(dt);
        return done();
    }

    public IEnumerable<T> All<T>() => Walk(Tree.Root).OfType<T>();
    public IEnumerable<T> Shown<T>() where T : CanvasItem => All<T>().Where(c => c.IsVisibleInTree());
    public T One<T>() => All<T>().Single();
    public bool Showing(string text) => Shown<Label>().Any(l => l.Text.Contains(text));
    public Button Button(string text) => Shown<Button>().First(b => b.Text == text);
    public List<Button> Buttons(string text) => Shown<Button>().Where(b => b.Text == text).ToList();
    public LineEdit Field(string placeholder) => All<LineEdit>().First(l => l.PlaceholderText == placeholder);
    /// <summary>The shown option lists whose first item is the given text, in tree order.</summary>
    public List<OptionButton> Options(string firstItem) => Shown<OptionButton>().Where(o => o.GetItemText(0) == firstItem).ToList();

    public void Press(string text) => Button(text).EmitSignal("pressed");
    public void Choose(OptionButton list, int item) => list.EmitSignal("item_selected", item);
    public void Submit(LineEdit field, string text) { field.Text = text; field.EmitSignal("text_submitted", text); }
    public void Key(Key key) => Main._UnhandledInput(new InputEventKey { PhysicalKeycode = key, Pressed = true });
    public string Config => File.ReadAllText(Path.Combine(UserDir, "lanretia.cfg"));

    private static IEnumerable<Node> Walk(Node n)
    {
        yield return n;
        foreach (var c in n.GetChildren())
            foreach (var d in Walk(c)) yield return d;
    }
}
