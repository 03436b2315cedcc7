/*
 * Shows the room before a match and turns every control into a Msg raised through Send, usually
 * via Act so that Click comes first; the room itself changes only when a new RoomView is passed to
 * Render. Render clears and rebuilds the header, slots, settings, actions, fleet and shipyard each
 * time, and the handlers it creates capture that call's room view. _room, _myId and _myFleet keep
 * the latest render for TryFleet, which is the only place a request is checked locally, against
 * the room's fleet size and budget, before it is sent. The chat log lives outside Render and
 * changes only through AddChat and ClearChat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Lanretia.Core;
using Lanretia.Core.Ai;
using Lanretia.Core.Net;
using Lanretia.Core.Sim;
using Lanretia.Game.Art;

namespace Lanretia.Game.Ui;

/// <summary>
/// The room before a match: its slots, the host's settings, my fleet and the chat. Every control
/// only sends a request; the session answers with a new room view, and Render rebuilds from it.
/// </summary>
public partial class RoomScreen : Control
{
    private readonly VBoxContainer _header = Kit.VBox(6);
    private readonly VBoxContainer _slots = Kit.VBox(6);
    private readonly VBoxContainer _settings = Kit.VBox(6);
    private readonly VBoxContainer _actions = Kit.VBox(8);
    private readonly VBoxContainer _fleet = Kit.VBox(6);
    private readonly VBoxContainer _catalog = Kit.VBox(6);
    private readonly VBoxContainer _chatLog = Kit.VBox(2);
    private readonly LineEdit _chatLine = new() { PlaceholderText = "Say something to the room…", MaxLength = 200 };

    private RoomView? _room;
    private string? _myId;
    /// <summary>
    /// My slot's fleet as of the last Render, or the last fleet TryFleet accepted since then; Add
    /// and Remove build their new fleet from it.
    /// </summary>
    private string[] _myFleet = [];
    /// <summary>
    /// Index into Bot.Levels for the next Add bot; Render never resets it, so the host's choice
    /// survives every rebuild.
    /// </summary>
    private int _botLevel = 1;

    public event Action<Msg>? Send;
    public event Action? Leave;
    public event Action? Click;
    public event Action<string>? Toast;
    /// <summary>The accepted fleet, in launch order.</summary>
    public event Action<string[]>? FleetChanged;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        scroll.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(scroll);
        var margin = new MarginContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        // The same 26-pixel margin on all four sides, set through the theme constants margin_left,
        // margin_right, margin_top and margin_bottom.
        foreach (var side in new[] { "left", "right", "top", "bottom" }) margin.AddThemeConstantOverride("margin_" + side, 26);
        scroll.AddChild(margin);
        var col = Kit.VBox(14, _header);
        col.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        margin.AddChild(col);

        // Left: who is here, the rules and the buttons that act on the room. Right: my fleet and the
        // ships to pick from. Chat runs along the bottom.
        var left = Kit.VBox(12, Kit.PanelOf(Kit.VBox(8, Kit.Heading("Pilots", Kit.Accent), _slots)),
            Kit.PanelOf(Kit.VBox(8, Kit.Heading("Match settings", Kit.Accent), _settings)), _actions);
        left.CustomMinimumSize = new Vector2(560, 0);
        var right = Kit.PanelOf(Kit.VBox(8, Kit.Heading("My fleet", Kit.Accent), _fleet,
            Kit.Heading("Shipyard", Kit.Accent), _catalog));
        right.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        col.AddChild(Kit.HBox(16, left, right));

        var chatScroll = new ScrollContainer { CustomMinimumSize = new Vector2(0, 140), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _chatLog.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        chatScroll.AddChild(_chatLog);
        _chatLine.TextSubmitted += (text) =>
        {
            text = text.Trim();
            // Blank or spaces-only input sends nothing; the line is cleared either way and stays
            // shown, unlike the battle chat line.
            if (text.Length > 0) Send?.Invoke(new Msg("chat") { Text = text });
            _chatLine.Text = "";
        };
        col.AddChild(Kit.PanelOf(Kit.VBox(8, Kit.Heading("Chat", Kit.Accent), chatScroll, _chatLine)));
    }

    public void Render(RoomView room, string? myId, string subtitle)
    {
        _room = room;
        _myId = myId;
        // Checking HostId for null keeps a null myId from matching a room that has no host.
        bool host = room.HostId != null && room.HostId == myId;
        bool teams = room.Settings.Mode == "teams";
        var mine = room.Slots.FirstOrDefault(s => s.Id != null && s.Id == myId);
        _myFleet = mine?.Fleet ?? [];

        // ---- header
        Kit.Clear(_header);
        var title = Kit.HBox(10, Kit.Label(room.Name, 28, Kit.Text, bold: true));
        // A practice room has no code, so there is nothing to show or share.
        bool coded = room.Code.Length > 0;
        if (coded) title.AddChild(Kit.Tag("CODE " + room.Code, Kit.Accent));
        if (room.IsPublic) title.AddChild(Kit.Tag("PUBLIC", Kit.Good));
        if (room.HasPassword) title.AddChild(Kit.Tag("PASSWORD", Kit.Gold));
        title.AddChild(Kit.Spacer(expand: true));
        title.AddChild(Kit.Label(subtitle, 13, Kit.Muted));
        title.AddChild(Kit.Button("Leave", () => { Click?.Invoke(); Leave?.Invoke(); }));
        _header.AddChild(title);
        // For example, three pilots in a room of eight end the line with "3/8 pilots"; the share
        // hint comes first only when the room has a code.
        _header.AddChild(Kit.Label((coded ? $"Share the code {room.Code}{(room.HasPassword ? " and the password" : "")} to bring friends in · " : "")
            + $"{room.Slots.Length}/{room.MaxPlayers} pilots", 13, Kit.Muted));
        if (room.LastResults is { } last)
        {
            // Winner indexes TeamNames in teams mode and the player list otherwise; Aborted and a
            // negative Winner are checked first.
            string won = last.Aborted ? "was ended early" : last.Winner < 0 ? "ended in a draw"
                : last.Mode == "teams" ? $"won by team {Rules.TeamNames[last.Winner]}"
                : $"won by {last.Players[last.Winner].Name}";
            _header.AddChild(Kit.Label("Last match " + won + ".", 14, Kit.Gold));
        }

        // ---- slots
        Kit.Clear(_slots);
        for (int i = 0; i < room.Slots.Length; i++)
        {
            var slot = room.Slots[i];
            // Copied on each pass so each Kick, team and level handler keeps its own slot index.
            int idx = i;
            bool me = slot.Id != null && slot.Id == myId, bot = slot.Kind == "bot";
            var row = Kit.HBox(8, Kit.Label(slot.Name, 16, Palette.Player(i), bold: true));
            if (me) row.AddChild(Kit.Tag("YOU", Kit.Accent));
            if (slot.Id != null && slot.Id == room.HostId) row.AddChild(Kit.Tag("HOST", Kit.Gold));
            if (teams)
            {
                // Flips between the two teams: team 0 gives 1, and team 1 gives 0.
                int other = 1 - slot.Team;
                // Only my own team, or a bot's team for the host, can be switched from here.
                Action? flip = me ? () => Act(new Msg("team") { V = other })
                    : host && bot ? () => Act(new Msg("botTeam") { I = idx, V = other }) : null;
                row.AddChild(Kit.Tag(Rules.TeamNames[slot.Team].ToUpperInvariant(), Palette.Team(slot.Team), flip!));
            }
            if (bot && host)
                row.AddChild(Kit.Options(Bot.Levels.Select(l => "bot · " + l), Array.IndexOf(Bot.Levels, slot.Level),
                    (n) => Act(new Msg("botLevel") { I = idx, Level = Bot.Levels[n] })));
            else if (bot) row.AddChild(Kit.Tag("BOT · " + (slot.Level ?? "normal").ToUpperInvariant(), Kit.Muted));
            row.AddChild(Kit.Label(slot.Ready ? "ready" : "not ready", 12, slot.Ready ? Kit.Good : Kit.Muted));
            if (!slot.Connected) row.AddChild(Kit.Tag("DISCONNECTED", Kit.Bad));
            row.AddChild(Kit.Spacer(expand: true));
            foreach (var ship in slot.Fleet) row.AddChild(new ShipIcon(ship, Palette.Player(i), 26));
            // The host can kick any slot but its own, bots included.
            if (host && !me) row.AddChild(Kit.Button("Kick", () => Act(new Msg("kick") { I = idx })));
            _slots.AddChild(Kit.PanelOf(row, Kit.Panel2));
        }

        // ---- settings: everyone sees them, only the host may change them
        Kit.Clear(_settings);
        var cfg = room.Settings;
        // Each row passes its current index and an edit that sets one field on a copy;
        // Array.IndexOf and FindIndex give -1 when the room's value is not among the options.
        Setting("Mode", new[] { "Free-for-all", "Teams" }, teams ? 1 : 0, (s, n) => s.Mode = n == 1 ? "teams" : "ffa");
        Setting("Budget", Rules.BudgetOptions.Select(b => b + " points"), Array.IndexOf(Rules.BudgetOptions, cfg.Budget), (s, n) => s.Budget = Rules.BudgetOptions[n]);
        Setting("Fleet size", Rules.MaxFleetOptions.Select(n => n == 1 ? "1 ship" : n + " ships"), Array.IndexOf(Rules.MaxFleetOptions, cfg.MaxFleet), (s, n) => s.MaxFleet = Rules.MaxFleetOptions[n]);
        Setting("Asteroids", Rules.AsteroidOptions.Select(n => n.ToString()), Array.IndexOf(Rules.AsteroidOptions, cfg.Asteroids), (s, n) => s.Asteroids = Rules.AsteroidOptions[n]);
        // Arenas are matched by their value V and listed by their label L.
        Setting("Arena", Rules.ArenaOptions.Select(a => a.L), Array.FindIndex(Rules.ArenaOptions, a => a.V == cfg.Arena), (s, n) => s.Arena = Rules.ArenaOptions[n].V);
        Setting("Planet", new[] { "Off", "On" }, cfg.Planet ? 1 : 0, (s, n) => s.Planet = n == 1);
        Setting("Friendly fire", new[] { "Off", "On" }, cfg.FriendlyFire ? 1 : 0, (s, n) => s.FriendlyFire = n == 1);
        _settings.AddChild(Kit.HBox(8, Kit.Label("Room list", 13, Kit.Muted), Kit.Spacer(expand: true),
            Kit.Options(new[] { "Private", "Listed" }, room.IsPublic ? 1 : 0,
                (n) => Act(new Msg("settings") { Settings = room.Settings.Clone(), Public = n == 1 }), host)));

        // Captures this call's room, so a change is applied to a clone of the settings shown now;
        // the clone leaves the RoomView itself untouched until the server sends a new one.
        void Setting(string label, IEnumerable<string> items, int selected, Action<MatchSettings, int> edit)
            => _settings.AddChild(Kit.HBox(8, Kit.Label(label, 13, Kit.Muted), Kit.Spacer(expand: true),
                Kit.Options(items, selected, (n) =>
                {
                    // The whole settings go out with the one field changed.
                    var s = room.Settings.Clone();
                    edit(s, n);
                    Act(new Msg("settings") { Settings = s, Public = room.IsPublic });
                }, host)));

        // ---- actions
        Kit.Clear(_actions);
        if (host)
        {
            var add = Kit.Button("Add bot", () => Act(new Msg("addBot") { Level = Bot.Levels[_botLevel] }));
            // Disabled once the slots reach MaxPlayers.
            add.Disabled = room.Slots.Length >= room.MaxPlayers;
            // Picking a level only stores _botLevel; nothing is sent until Add bot is pressed.
            _actions.AddChild(Kit.HBox(8, Kit.Options(Bot.Levels, _botLevel, (n) => _botLevel = n), add,
                Kit.Spacer(expand: true), Kit.Button("Start match", () => Act(new Msg("start")), true, true)));
        }
        else if (mine != null)
            _actions.AddChild(Kit.Button(mine.Ready ? "Ready ✓ (click to stand down)" : "Ready up",
                () => Act(new Msg("ready") { V = mine.Ready ? 0 : 1 }), !mine.Ready, true));

        // ---- my fleet and the shipyard
        Kit.Clear(_fleet);
        // The index of my slot, so the fleet and shipyard icons match my row's color.
        var myColor = Palette.Player(Array.IndexOf(room.Slots, mine));
        // Cost and length are shown against the current budget and fleet size, for example "7 / 10
        // points · 2 / 3 ships".
        _fleet.AddChild(Kit.Label($"{Ships.FleetCost(_myFleet)} / {cfg.Budget} points · {_myFleet.Length} / {cfg.MaxFleet} ships · the first ship launches first", 13, Kit.Muted));
        for (int k = 0; k < _myFleet.Length; k++)
        {
            // Copied on each pass for the Remove handler.
            int at = k;
            var def = Ships.All[_myFleet[k]];
            _fleet.AddChild(Kit.HBox(8, Kit.Label($"{k + 1}.", 14, Kit.Muted, true), new ShipIcon(def.Id, myColor, 30),
                Kit.Label($"{def.Name} · {def.Cost}", 14), Kit.Spacer(expand: true),
                Kit.Button("Remove", () => TryFleet(_myFleet.Where((_, j) => j != at).ToArray()))));
        }
        Kit.Clear(_catalog);
        // Every ship is listed whether or not it fits; the checks happen when Add is pressed.
        foreach (var id in Ships.Ids)
        {
            var def = Ships.All[id];
            var info = Kit.VBox(2, Kit.Label($"{def.Name} · {def.Cls} · {def.Cost} points", 15, Kit.Text, bold: true),
                Kit.Label(def.Blurb, 12, Kit.Muted), Kit.Label($"Weapon: {def.WeaponName} · Special: {def.SpecialName}", 12, Kit.Accent));
            ((Label)info.GetChild(1)).AutowrapMode = TextServer.AutowrapMode.WordSmart;
            info.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            _catalog.AddChild(Kit.PanelOf(Kit.HBox(10, new ShipIcon(id, myColor, 44), info,
                Kit.Button("Add", () => TryFleet(_myFleet.Append(id).ToArray()))), Kit.Panel2));
        }
    }

    private void Act(Msg m)
    {
        // Every request made through Act raises Click first; TryFleet raises its own.
        Click?.Invoke();
        Send?.Invoke(m);
    }

    /// <summary>A fleet the room's rules would cut is refused here, with the reason.</summary>
    private void TryFleet(string[] fleet)
    {
        // Click is raised even when the fleet is refused.
        Click?.Invoke();
        // Before the first Render there are no rules to check, so nothing is sent.
        if (_room == null) return;
        var cfg = _room.Settings;
        // Size is checked before cost: with MaxFleet 3, adding a fourth ship reports a full fleet
        // even if it is also over budget.
        if (fleet.Length > cfg.MaxFleet) { Toast?.Invoke($"The fleet is full: this room allows {cfg.MaxFleet} ships."); return; }
        int cost = Ships.FleetCost(fleet);
        if (cost > cfg.Budget) { Toast?.Invoke($"Over budget: {cost} of {cfg.Budget} points."); return; }
        // Kept at once, so the next Add or Remove builds on it without waiting for the server's
        // next view; the following Render replaces it.
        _myFleet = fleet;
        Send?.Invoke(new Msg("fleet") { Ships = fleet });
        FleetChanged?.Invoke(fleet);
    }

    public void AddChat(string? from, string text)
    {
        // A line without a sender is the room's own announcement.
        var line = Kit.Label(from == null ? text : $"{from}: {text}", 13, from == null ? Kit.Muted : Kit.Text);
        line.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _chatLog.AddChild(line);
        // One line goes in and at most one comes out, so the log holds its last 100 lines;
        // RemoveChild drops the count now, because QueueFree frees only at the end of the frame.
        if (_chatLog.GetChildCount() > 100) { var old = _chatLog.GetChild(0); _chatLog.RemoveChild(old); old.QueueFree(); }
    }

    public void ClearChat() => Kit.Clear(_chatLog);
}
