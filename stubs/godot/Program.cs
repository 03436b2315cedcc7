// Stand-in for the Godot engine's own start (the host's part, no more): builds the scene tree,
// adds the game's Main to its root and runs frames at about 60 a second on the real clock until
// the game quits. The arguments are the game's user arguments (what follows -- on the engine's
// command line).
using System.Diagnostics;

namespace Godot;

public static class Program
{
    public static int Main(string[] args)
    {
        var tree = new SceneTree(args);
        tree._Initialize();
        tree.Root.AddChild(new Lanretia.Game.Main());
        // Ctrl+C is the window's close button: the nodes hear the close request, then the loop ends.
        bool closing = false;
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; closing = true; };
        var clock = Stopwatch.StartNew();
        double last = 0;
        while (!closing)
        {
            double now = clock.Elapsed.TotalSeconds;
            if (tree._Process(now - last)) return tree.ExitCode;
            last = now;
            double rest = last + 1 / 60.0 - clock.Elapsed.TotalSeconds;
            if (rest > 0) Thread.Sleep(TimeSpan.FromSeconds(rest));
        }
        foreach (var n in tree.Root.Preorder()) n._Notification((int)Node.NotificationWMCloseRequest);
        return tree.ExitCode;
    }
}
