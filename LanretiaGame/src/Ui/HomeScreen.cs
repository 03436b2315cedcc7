/*
 * Builds the home menu in code: a callsign field, offline practice, room creation, joining by
 * code, a server address field, a public room list and a rules panel. The screen does no
 * networking of its own. It raises Practice, Create, Join and ServerChanged for its owner to
 * handle, and gets feedback back through the write-only Status property and SetRooms. The controls
 * are created as field initializers, and _Ready places them in a scrolling two-column layout and
 * wires their signals. SetRooms rebuilds the room list from whatever array it is given, so it can
 * be called again whenever a fresh list arrives.
 */
using System;
using System.Linq;
using Godot;
using Lanretia.Core.Net;

namespace Lanretia.Game.Ui;

public partial class HomeScreen : Control
{
    /// <summary>
    /// Public so other code can read or prefill the callsign; the LineEdit itself caps it at 16
    /// characters.
    /// </summary>
    public LineEdit NameEdit { get; } = new()
    {
        MaxLength = 16,
        PlaceholderText = "Callsign",
        CustomMinimumSize = new Vector2(260, 0),
    };

    private readonly CheckBox _listed = new()
    {
        Text = "List in public rooms",
        FocusMode = FocusModeEnum.None,
    };

    private readonly LineEdit _createPassword = new()
    {
        PlaceholderText = "Password (optional)",
        MaxLength = 32,
        Secret = true,
        CustomMinimumSize = new Vector2(200, 0),
    };

    /// <summary>
    /// The cap is tied to RoomServer.CodeLength, so a typed code can never be longer than the exact
    /// length DoJoin accepts.
    /// </summary>
    private readonly LineEdit _code = new()
    {
        PlaceholderText = "CODE",
        MaxLength = RoomServer.CodeLength,
        CustomMinimumSize = new Vector2(96, 0),
    };

    private readonly LineEdit _joinPassword = new()
    {
        PlaceholderText = "Password, if any",
        MaxLength = 32,
        Secret = true,
        CustomMinimumSize = new Vector2(180, 0),
    };

    private readonly LineEdit _server = new()
    {
        CustomMinimumSize = new Vector2(320, 0),
    };

    private readonly Label _status = Kit.Label("", 13, Kit.Muted);

    private readonly VBoxContainer _rooms = Kit.VBox(6);

    public event Action? Practice;

    /// <summary>Listed, password (empty = no password).</summary>
    public event Action<bool, string>? Create;

    /// <summary>
    /// Carries the upper-cased code, which has the exact required length, and the join password
    /// text untrimmed.
    /// </summary>
    public event Action<string, string>? Join;

    /// <summary>The server URL changed.</summary>
    public event Action<string>? ServerChanged;

    /// <summary>
    /// Write-only: setting it replaces the status label's text, and this is how the owner reports
    /// errors or progress.
    /// </summary>
    public string Status { set => _status.Text = value; }

    public string ServerUrl
    {
        // Trimmed on read, so the FocusExited path below passes the same trimmed URL that the
        // TextSubmitted path trims itself.
        get => _server.Text.Trim();
        set => _server.Text = value;
    }

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        scroll.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(scroll);
        var margin = new MarginContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        // Gives equal 60-pixel side margins.
        foreach (var side in new[] { "left", "right" }) margin.AddThemeConstantOverride("margin_" + side, 60);
        margin.AddThemeConstantOverride("margin_top", 26);
        margin.AddThemeConstantOverride("margin_bottom", 26);
        scroll.AddChild(margin);
        var col = Kit.VBox(16);
        col.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        margin.AddChild(col);

        var title = Kit.HBox(0, Kit.Label("STAR", 72, Color.FromHtml("#eaf6ff"), bold: true),
            Kit.Label("FRAY", 72, Kit.Accent, bold: true));
        title.Alignment = BoxContainer.AlignmentMode.Center;
        col.AddChild(title);

        var tagline = Kit.Label(
            "Arena starship melee · 1–4 pilots · wrap-around space, gravity wells and no friction", 15, Kit.Muted);
        tagline.HorizontalAlignment = HorizontalAlignment.Center;
        col.AddChild(tagline);

        // Left: pilot + joining. Right: public rooms.
        var left = Kit.VBox(10);
        left.AddChild(Kit.Heading("Pilot", Kit.Accent));
        left.AddChild(Kit.Label("Callsign", 12, Kit.Muted));
        NameEdit.AddThemeFontSizeOverride("font_size", 17);
        left.AddChild(NameEdit);
        left.AddChild(Kit.HBox(8, Kit.Button("Practice vs bots", () => Practice?.Invoke(), false, true),
            Kit.Label("offline", 12, Kit.Muted)));
        left.AddChild(Kit.Spacer(0, 4));

        left.AddChild(Kit.Heading("Create a room", Kit.Accent));
        left.AddChild(Kit.HBox(10, _createPassword, _listed));
        left.AddChild(Kit.Button("Create room", DoCreate, true, true));
        left.AddChild(Kit.Label("Private rooms are joined by code. Share the code (and password) with friends.", 12,
            Kit.Muted));
        left.AddChild(Kit.Spacer(0, 4));

        left.AddChild(Kit.Heading("Join with a code", Kit.Accent));
        _code.AddThemeFontSizeOverride("font_size", 18);
        // Assigning Text to upper-case the input would otherwise move the caret, so the column is
        // saved and restored to keep the typing position.
        _code.TextChanged += (t) =>
        {
            int caret = _code.CaretColumn;
            _code.Text = t.ToUpperInvariant();
            _code.CaretColumn = caret;
        };
        // Pressing Enter in either join field or in the create password field acts like clicking
        // its button.
        _code.TextSubmitted += (_) => DoJoin();
        _joinPassword.TextSubmitted += (_) => DoJoin();
        _createPassword.TextSubmitted += (_) => DoCreate();
        left.AddChild(Kit.HBox(8, _code, _joinPassword, Kit.Button("Join", DoJoin, false, true)));
        left.AddChild(Kit.Spacer(0, 4));
        left.AddChild(Kit.HBox(8, Kit.Label("Server", 12, Kit.Muted), _server));
        // The URL is reported both on Enter and on losing focus, so the owner may receive the same
        // value twice.
        _server.TextSubmitted += (url) => ServerChanged?.Invoke(url.Trim());
        _server.FocusExited += () => ServerChanged?.Invoke(ServerUrl);
        _server.AddThemeFontSizeOverride("font_size", 12);
        _status.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        left.AddChild(_status);
        // Only labels that are direct children of the left column get autowrap; labels nested
        // inside the HBox rows keep their default.
        foreach (var c in left.GetChildren().OfType<Label>()) c.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        var leftPanel = Kit.PanelOf(left);
        leftPanel.CustomMinimumSize = new Vector2(500, 0);

        var right = Kit.VBox(10);
        right.AddChild(Kit.Heading("Public rooms", Kit.Accent));
        var roomsScroll = new ScrollContainer { CustomMinimumSize = new Vector2(0, 360), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _rooms.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        roomsScroll.AddChild(_rooms);
        right.AddChild(roomsScroll);
        var rightPanel = Kit.PanelOf(right);
        rightPanel.SizeFlagsHorizontal = SizeFlags.ExpandFill;

        col.AddChild(Kit.HBox(16, leftPanel, rightPanel));

        // Puts the empty-list message in place so the public rooms panel is not blank before the
        // owner supplies a list.
        SetRooms(Array.Empty<RoomInfo>());

        var controls = new RichTextLabel
        {
            BbcodeEnabled = true,
            FitContent = true,
            ScrollActive = false,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        controls.AddThemeFontSizeOverride("normal_font_size", 14);
        controls.AddThemeFontSizeOverride("bold_font_size", 14);
        controls.Text =
            "[color=#a9c4ff][b]CONTROLS[/b][/color]   W / ↑ thrust · A D / ← → turn · Space / J fire · "
            + "Shift / K special · Enter chat · Esc menu · gamepads work too\n"
            + "[color=#a9c4ff][b]PHYSICS[/b][/color]   No friction: you drift until you thrust the other way. "
            + "Space wraps at the edges. The planet pulls on everything nearby, and ramming it costs a quarter of "
            + "your crew; fall around it to go faster than your top speed. Weapons and specials draw on a battery "
            + "that slowly recharges. Shots can hit other shots.\n"
            + "[color=#a9c4ff][b]MELEE[/b][/color]   Build a fleet within the room's point budget; the first ship "
            + "launches first. When a ship dies, choose the next from your fleet. The last pilot or team with ships "
            + "left wins.";
        col.AddChild(Kit.PanelOf(controls));
    }

    /// <summary>
    /// An empty password after trimming means the room has none, per the Create event's contract.
    /// </summary>
    private void DoCreate() => Create?.Invoke(_listed.ButtonPressed, _createPassword.Text.Trim());

    private void DoJoin()
    {
        string code = _code.Text.Trim().ToUpperInvariant();
        // A code of any other length does nothing and sets no status message, so a partial code is
        // silently ignored.
        if (code.Length == RoomServer.CodeLength) Join?.Invoke(code, _joinPassword.Text);
    }

    public void SetRooms(RoomInfo[] rooms)
    {
        Kit.Clear(_rooms);

        if (rooms.Length == 0)
        {
            var none = Kit.Label(
                "No public rooms right now. Create one, or join a friend's private room with its code.", 14, Kit.Muted);
            none.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            _rooms.AddChild(none);
            return;
        }

        foreach (var room in rooms)
        {
            // A room is joinable only in the "lobby" phase with a free seat; for example, 4/4 in
            // the lobby or any room in "game" gets a disabled Join button below.
            bool open = room.Phase == "lobby" && room.Players < room.MaxPlayers;

            var left = Kit.VBox(2, Kit.HBox(6, Kit.Label(room.Name, 15, Kit.Text)));
            // Relies on the name row being the VBox's first child, so the PASSWORD tag sits beside
            // the room name.
            if (room.Locked) ((HBoxContainer)left.GetChild(0)).AddChild(Kit.Tag("PASSWORD", Kit.Gold));
            // Any mode other than "teams" is shown as Free-for-all, and the "in match" suffix
            // appears only for the "game" phase.
            left.AddChild(Kit.Label(
                $"{(room.Mode == "teams" ? "Teams" : "Free-for-all")} · host {room.Host} · "
                + $"{room.Players}/{room.MaxPlayers}{(room.Phase == "game" ? " · in match" : "")}", 12, Kit.Muted));
            left.SizeFlagsHorizontal = SizeFlags.ExpandFill;

            // Each button captures its own room. Clicking copies the code into the code box first,
            // so a later Enter in the password field joins this room.
            var join = Kit.Button($"Join {room.Code}", () =>
            {
                _code.Text = room.Code;
                // For a locked room with no password typed, this asks for one instead of sending a
                // join that would need it.
                if (room.Locked && _joinPassword.Text.Length == 0)
                {
                    _joinPassword.GrabFocus();
                    Status = $"Room {room.Code} needs a password.";
                    return;
                }
                DoJoin();
            }, false, false);
            // Closed rooms are still listed, just with an inactive button.
            join.Disabled = !open;

            _rooms.AddChild(Kit.PanelOf(Kit.HBox(10, left, join), Kit.Panel2));
        }
    }
}
