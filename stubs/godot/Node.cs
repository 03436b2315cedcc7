// Stand-in for the Godot engine: objects, the node tree, the scene tree's frame loop, canvas items
// and tweens. The tree is real (enter, ready, process, free at the end of the frame); drawing
// primitives draw nothing, since there is no renderer.
using System.Reflection;

namespace Godot;

public partial class GodotObject : IDisposable
{
    internal bool Freed;

    public virtual void _Notification(int what) { }

    /// <summary>Raises the C# event behind a signal, as the engine does for the signal's name.</summary>
    public Error EmitSignal(string signal, params Variant[] args)
    {
        // Stub-only step: emitting from a node in a tree makes that tree current, so Input calls
        // made by the handlers read that game's action state.
        if (this is Node { Tree: { } tree }) SceneTree.Current = tree;
        return OnSignal(signal, args) ? Error.Ok : Error.Unavailable;
    }
    internal virtual bool OnSignal(string signal, Variant[] args) => false;

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    protected virtual void Dispose(bool disposing) { }
}

public partial class RefCounted : GodotObject { }

public partial class Node : GodotObject
{
    public const long NotificationWMCloseRequest = 1006;
    public enum InternalMode { Disabled, Front, Back }

    private readonly List<Node> _children = [];
    private Node? _parent;
    private bool _ready, _queued;
    internal SceneTree? Tree;

    public string Name { get; set; } = "";

    public virtual void _EnterTree() { }
    public virtual void _ExitTree() { }
    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }
    public virtual void _UnhandledInput(InputEvent @event) { }

    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        // A node that already has a parent makes this stub throw, where Godot reports an error and
        // leaves the node where it is.
        if (node._parent != null) throw new InvalidOperationException("The node already has a parent.");
        node._parent = this;
        _children.Add(node);
        if (Tree == null) return;
        node.Enter(Tree);
        node.ReadyUp();
    }

    public void RemoveChild(Node node)
    {
        // Removing a node that is not a child throws here, while Godot only reports an error.
        // Removal from a live tree runs _ExitTree on the whole subtree, children first.
        if (node._parent != this) throw new InvalidOperationException("The node is not a child of this node.");
        if (Tree != null) node.Exit();
        _children.Remove(node);
        node._parent = null;
    }

    /// <summary>
    /// An index out of range throws here, where Godot reports an error and returns null;
    /// includeInternal is ignored, since this stub has no internal children.
    /// </summary>
    public Node GetChild(int idx, bool includeInternal = false) => _children[idx < 0 ? _children.Count + idx : idx];
    public int GetChildCount(bool includeInternal = false) => _children.Count;
    public Collections.Array<Node> GetChildren(bool includeInternal = false) => new(_children);
    public Node GetParent() => _parent!;

    public void MoveChild(Node childNode, int toIndex)
    {
        _children.Remove(childNode);
        _children.Insert(toIndex < 0 ? _children.Count + 1 + toIndex : Math.Min(toIndex, _children.Count), childNode);
    }

    /// <summary>
    /// Outside a tree this throws, where Godot returns null with an error. GetViewport and
    /// CreateTween go through it, so they throw too.
    /// </summary>
    public SceneTree GetTree() => Tree ?? throw new InvalidOperationException("The node is not inside the tree.");
    public bool IsInsideTree() => Tree != null;
    public Viewport GetViewport() => GetTree().Root;
    public double GetProcessDeltaTime() => Tree?.Delta ?? 0;

    public void QueueFree()
    {
        if (_queued || Freed) return;
        _queued = true;
        (Tree ?? SceneTree.Current)?.FreeQueue.Add(this);
    }

    public Tween CreateTween()
    {
        var tween = new Tween(this);
        GetTree().Tweens.Add(tween);
        return tween;
    }

    internal void Free()
    {
        _parent?.RemoveChild(this);
        MarkFreed();
    }

    private void MarkFreed()
    {
        Freed = true;
        foreach (var c in _children) c.MarkFreed();
    }

    internal void Enter(SceneTree tree)
    {
        Tree = tree;
        OnEnter();
        _EnterTree();
        foreach (var c in _children.ToList()) c.Enter(tree);
    }

    internal void ReadyUp()
    {
        foreach (var c in _children.ToList()) if (c.Tree != null) c.ReadyUp();
        if (_ready || Tree == null) return;
        _ready = true;
        _Ready();
    }

    private void Exit()
    {
        foreach (var c in _children.ToList()) c.Exit();
        _ExitTree();
        Tree = null;
    }

    internal virtual void OnEnter() { }

    /// <summary>This node and its subtree, parents first.</summary>
    internal IEnumerable<Node> Preorder()
    {
        yield return this;
        foreach (var c in _children.ToList())
            foreach (var n in c.Preorder()) yield return n;
    }
}

/// <summary>
/// The scene tree, with the engine's main-loop hooks for the host: _Initialize once, then _Process
/// once a frame with the frame's length, until it returns true (quit). Each tree keeps its own
/// clock, command line, window size and input state, so one process can host several games.
/// </summary>
public partial class SceneTree : GodotObject
{
    internal static SceneTree? Current;

    internal readonly string[] UserArgs;
    internal ulong Usec;
    internal double Delta;
    internal Vector2I WindowSize = new(1280, 720);
    internal readonly Dictionary<string, float> Pressed = [];
    internal readonly List<Node> FreeQueue = [];
    internal readonly List<Tween> Tweens = [];
    internal Control? Focus;
    private bool _quit;

    public Window Root { get; } = new();
    public int ExitCode { get; private set; }

    public SceneTree(params string[] userArgs)
    {
        UserArgs = userArgs;
        Current = this;
    }

    public virtual void _Initialize()
    {
        Current = this;
        Root.Enter(this);
        Root.ReadyUp();
    }

    public virtual bool _Process(double delta)
    {
        Current = this;
        Delta = delta;
        Usec += (ulong)(delta * 1e6);
        foreach (var n in Root.Preorder().ToList())
            if (n.Tree == this && !n.Freed) n._Process(delta);
        foreach (var t in Tweens.ToList())
            if (!t.Step(delta)) Tweens.Remove(t);
        while (FreeQueue.Count > 0)
        {
            var doomed = FreeQueue.ToList();
            FreeQueue.Clear();
            foreach (var n in doomed) n.Free();
        }
        foreach (var n in Root.Preorder().ToList())
            if (n is CanvasItem ci && ci.Dirty && ci.IsVisibleInTree()) ci.Redraw();
        return _quit;
    }

    public void Quit(int exitCode = -1)
    {
        _quit = true;
        // Any negative code becomes exit code 0 here, so a plain Quit() resets an earlier code to
        // 0. Godot leaves the exit code unchanged when the argument is negative.
        ExitCode = Math.Max(0, exitCode);
    }
}

public partial class Viewport : Node
{
    /// <summary>Key events reach only the node they are handed to here, so there is nothing to stop.</summary>
    public void SetInputAsHandled() { }
    public Rect2 GetVisibleRect() => new(0, 0, Tree?.WindowSize.X ?? 1280, Tree?.WindowSize.Y ?? 720);
    public ViewportTexture GetTexture() => new(this);
}

public partial class Window : Viewport { }

public partial class CanvasLayer : Node
{
    public int Layer { get; set; } = 1;
    public bool Visible { get; set; } = true;
}

public partial class CanvasItem : Node
{
    private bool _visible = true;
    internal bool Dirty = true;

    public bool Visible
    {
        get => _visible;
        set { if (value && !_visible) Dirty = true; _visible = value; }
    }
    public Color Modulate { get; set; } = Colors.White;
    public Material? Material { get; set; }

    public virtual void _Draw() { }
    public void QueueRedraw() => Dirty = true;
    internal void Redraw()
    {
        Dirty = false;
        _Draw();
    }

    internal override void OnEnter() => Dirty = true;

    public bool IsVisibleInTree()
    {
        for (Node? n = this; n != null; n = n.GetParent())
        {
            if (n is CanvasItem ci && !ci.Visible) return false;
            if (n is CanvasLayer layer) return layer.Visible;
        }
        return Tree != null;
    }

    public Rect2 GetViewportRect() => GetViewport().GetVisibleRect();

    // Drawing: no renderer, so the primitives take their arguments and draw nothing.
    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1f, bool antialiased = false) { }
    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1f, bool antialiased = false) { }
    public void DrawCircle(Vector2 position, float radius, Color color, bool filled = true, float width = -1f, bool antialiased = false) { }
    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1f, bool antialiased = false) { }
    public void DrawPolygon(Vector2[] points, Color[] colors, Vector2[]? uvs = null, Texture2D? texture = null) { }
    public void DrawColoredPolygon(Vector2[] points, Color color, Vector2[]? uvs = null, Texture2D? texture = null) { }
    public void DrawPolyline(Vector2[] points, Color color, float width = -1f, bool antialiased = false) { }
    public void DrawTextureRect(Texture2D texture, Rect2 rect, bool tile, Color? modulate = null, bool transpose = false) { }
    public void DrawTextureRectRegion(Texture2D texture, Rect2 rect, Rect2 srcRect, Color? modulate = null, bool transpose = false, bool clipUV = true) { }
    public void DrawSetTransform(Vector2 position, float rotation = 0f, Vector2? scale = null) { }
    public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16, Color? modulate = null) { }
}

public partial class Node2D : CanvasItem
{
    public Vector2 Position { get; set; }
    public float Rotation { get; set; }

    public Vector2 GlobalPosition
    {
        // Only parent positions are summed here, so parent rotation (and scale) do not move
        // children as they would in Godot's global transform; for example, a child at (10, 0)
        // under a parent at (5, 5) rotated 90° reads (15, 5).
        get => GetParent() is Node2D p ? p.GlobalPosition + Position : Position;
        set => Position = GetParent() is Node2D p ? value - p.GlobalPosition : value;
    }
}

public partial class Camera2D : Node2D
{
    public Vector2 Zoom { get; set; } = Vector2.One;
    /// <summary>
    /// Empty in this stub; in Godot this makes the camera the viewport's current one, and Zoom here
    /// changes nothing either.
    /// </summary>
    public void MakeCurrent() { }
}

public partial class Tweener : RefCounted { }
public partial class IntervalTweener : Tweener { }
public partial class PropertyTweener : Tweener { }
public partial class CallbackTweener : Tweener { }

/// <summary>Steps run one after another on the tree's clock; a tween dies with its node.</summary>
public partial class Tween : RefCounted
{
    private readonly Node _bound;
    private readonly Queue<(double Duration, Action? Start, Action<double>? Update)> _steps = new();
    private double _t;
    private bool _started;

    internal Tween(Node bound) => _bound = bound;

    public IntervalTweener TweenInterval(double time)
    {
        _steps.Enqueue((time, null, null));
        return new();
    }

    public CallbackTweener TweenCallback(Callable callback)
    {
        _steps.Enqueue((0, callback.Call, null));
        return new();
    }

    /// <summary>The property is the engine's snake_case path, eg "modulate:a".</summary>
    public PropertyTweener TweenProperty(GodotObject @object, string property, Variant finalVal, double duration)
    {
        var path = property.Split(':');
        var prop = @object.GetType().GetProperty(string.Concat(path[0].Split('_').Select(w => char.ToUpperInvariant(w[0]) + w[1..])))!;
        var sub = path.Length > 1 ? prop.PropertyType.GetField(path[1].ToUpperInvariant()) as MemberInfo : null;
        double from = 0, to = (double)finalVal;
        _steps.Enqueue((duration, () => from = Read(), t => Write(from + (to - from) * t)));
        return new();

        double Read() => Convert.ToDouble(sub is FieldInfo f ? f.GetValue(prop.GetValue(@object)) : prop.GetValue(@object));
        void Write(double v)
        {
            if (sub is FieldInfo f)
            {
                object boxed = prop.GetValue(@object)!;
                f.SetValue(boxed, Convert.ChangeType(v, f.FieldType));
                prop.SetValue(@object, boxed);
            }
            else prop.SetValue(@object, Convert.ChangeType(v, prop.PropertyType));
        }
    }

    /// <summary>Advances by delta seconds; false once finished or its node is gone.</summary>
    internal bool Step(double delta)
    {
        if (_bound.Freed) return false;
        _t += delta;
        while (_steps.Count > 0)
        {
            var (duration, start, update) = _steps.Peek();
            if (!_started) { _started = true; start?.Invoke(); }
            if (_t < duration) { update?.Invoke(_t / duration); return true; }
            update?.Invoke(1);
            _t -= duration;
            _steps.Dequeue();
            _started = false;
        }
        return false;
    }
}
