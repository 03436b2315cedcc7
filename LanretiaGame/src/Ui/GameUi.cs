/*
 * Builds the battle overlay in code once in _Ready and turns every button, toggle, slider and chat
 * submit into one of its C# events, leaving the action itself to whoever listens. Button presses
 * and toggles raise Click before their own event; the slider and number keys do not. Reset clears
 * the overlay between matches, and ShowResults takes over at the end by hiding the menu and the
 * picker. UpdatePicker can be called again and again: it recomputes visibility and the countdown
 * each time, but rebuilds the ship buttons only when the fleet or its used flags change. It also
 * keeps the player it showed, so PickNumber checks keys against the same fleet the buttons show.
 */
using System;
using System.Linq;
using Godot;
using Lanretia.Core;
using Lanretia.Core.Net;
using Lanretia.Core.Sim;
using Lanretia.Game.Art;

namespace Lanretia.Game.Ui;

/// <summary>
/// Everything over the battle: the ship picker after a loss, the banner, the chat line and its
/// short log, the Esc menu with the options, and the results panel.
/// </summary>
public partial class GameUi : Control
{
    private readonly Label _banner = Kit.Label("", 26, Kit.Text, bold: true);
    private readonly PanelContainer _picker = new();
    private readonly HBoxContainer _pickSlots = Kit.HBox(10);
    private readonly Label _pickTimer = Kit.Label("", 13, Kit.Muted);
    private readonly VBoxContainer _chatLog = Kit.VBox(2);
    private readonly LineEdit _chatLine = new() { PlaceholderText = "Chat (Enter to send, Esc to cancel)", MaxLength = 200, Visible = false };
    private readonly PanelContainer _menu = new() { Visible = false };
    private readonly PanelContainer _results = new() { Visible = false };
    private readonly VBoxContainer _resultsBody = Kit.VBox(8);
    private readonly HSlider _volume = new() { MinValue = 0, MaxValue = 1, Step = 0.05, CustomMinimumSize = new Vector2(180, 0) };
    private readonly CheckBox _stepZoom = new() { Text = "Stepped zoom", FocusMode = FocusModeEnum.None };
    private readonly CheckBox _well = new() { Text = "Gravity well ring", FocusMode = FocusModeEnum.None };
    private readonly CheckBox _hitbox = new() { Text = "Show hitboxes", FocusMode = FocusModeEnum.None };
    /// <summary>
    /// Created in _Ready, so Reset, which sets its visibility, only works once _Ready has run.
    /// </summary>
    private Button _endMatch = null!;
    /// <summary>
    /// The player the picker last showed, or null whenever the picker is hidden; PickNumber refuses
    /// every key while it is null.
    /// </summary>
    private Player? _pickFor;
    /// <summary>
    /// The fleet ids joined by commas, followed by one '1' or '0' per used flag, as of the last
    /// rebuild; for example, ids a and b with only b used give "a,b01". Reset empties it so the
    /// next UpdatePicker always rebuilds.
    /// </summary>
    private string _pickKey = "";

    public event Action? Click;
    public event Action<int>? PickShip;
    public event Action<string>? Chat;
    public event Action? Resume;
    public event Action? EndMatch;
    public event Action? LeaveMatch;
    public event Action? ResultsDone;
    public event Action<float>? VolumeChanged;
    public event Action<bool>? StepZoomChanged;
    public event Action<bool>? WellChanged;
    public event Action<bool>? HitboxChanged;

    /// <summary>
    /// True from OpenChat until CloseChat, which also runs after every submit and on Reset.
    /// </summary>
    public bool Typing => _chatLine.Visible;
    public bool MenuOpen => _menu.Visible;
    /// <summary>
    /// Set by ShowResults and cleared only by Reset; the Continue button raises ResultsDone but
    /// hides nothing by itself.
    /// </summary>
    public bool ResultsOpen { get; private set; }

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;   // the battle underneath keeps its input

        _banner.SetAnchorsAndOffsetsPreset(LayoutPreset.CenterTop);
        _banner.Position = new Vector2(-300, 90);
        _banner.CustomMinimumSize = new Vector2(600, 0);
        _banner.HorizontalAlignment = HorizontalAlignment.Center;
        AddChild(_banner);

        _picker.AddChild(Kit.VBox(8, Kit.Heading("Choose your next ship", Kit.Accent), _pickSlots, _pickTimer));
        _picker.SetAnchorsAndOffsetsPreset(LayoutPreset.CenterBottom);
        _picker.Position = new Vector2(-300, -220);
        _picker.Visible = false;
        AddChild(_picker);

        var chat = Kit.VBox(4, _chatLog, _chatLine);
        chat.SetAnchorsAndOffsetsPreset(LayoutPreset.BottomLeft);
        chat.Position = new Vector2(12, -200);
        chat.CustomMinimumSize = new Vector2(420, 0);
        chat.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(chat);
        // The text is trimmed before the check, so Enter on blank or spaces-only text sends
        // nothing but still closes the line.
        _chatLine.TextSubmitted += (text) =>
        {
            text = text.Trim();
            if (text.Length > 0) Chat?.Invoke(text);
            CloseChat();
        };

        // Click fires before the specific event in each of these handlers; the volume slider below
        // raises only VolumeChanged.
        _endMatch = Kit.Button("End match", () => { Click?.Invoke(); EndMatch?.Invoke(); });
        _volume.ValueChanged += (v) => VolumeChanged?.Invoke((float)v);
        _stepZoom.Toggled += (on) => { Click?.Invoke(); StepZoomChanged?.Invoke(on); };
        _well.Toggled += (on) => { Click?.Invoke(); WellChanged?.Invoke(on); };
        _hitbox.Toggled += (on) => { Click?.Invoke(); HitboxChanged?.Invoke(on); };
        _menu.AddChild(Kit.VBox(10, Kit.Heading("Menu", Kit.Accent),
            Kit.Button("Resume", () => { Click?.Invoke(); Resume?.Invoke(); }, true, true), _endMatch,
            Kit.Button("Leave match", () => { Click?.Invoke(); LeaveMatch?.Invoke(); }),
            Kit.Heading("Options"), Kit.HBox(8, Kit.Label("Volume", 13, Kit.Muted), _volume), _stepZoom, _well, _hitbox));
        _menu.CustomMinimumSize = new Vector2(320, 0);
        _menu.SetAnchorsAndOffsetsPreset(LayoutPreset.Center);
        _menu.Position = new Vector2(-160, -200);
        AddChild(_menu);

        _results.AddChild(_resultsBody);
        _results.CustomMinimumSize = new Vector2(520, 0);
        _results.SetAnchorsAndOffsetsPreset(LayoutPreset.Center);
        _results.Position = new Vector2(-260, -180);
        AddChild(_results);
    }

    /// <summary>A fresh match: nothing from the last one stays open.</summary>
    public void Reset(bool isHost)
    {
        // Only the host gets End match; everyone keeps Resume and Leave match.
        _endMatch.Visible = isHost;
        CloseMenu();
        CloseChat();
        _results.Visible = false;
        ResultsOpen = false;
        _picker.Visible = false;
        _pickFor = null;
        _pickKey = "";
        SetBanner("");
    }

    public void UpdatePicker(SimState state, int me)
    {
        // An index outside the player list gives no player, which hides the picker below.
        var p = me >= 0 && me < state.Players.Count ? state.Players[me] : null;
        // Shown only while this player has to choose and the match is not over; at any other time
        // _pickFor is cleared, so PickNumber stops working at once.
        _picker.Visible = p is { Status: PlayerStatus.Choose } && !state.Over;
        _pickFor = _picker.Visible ? p : null;
        if (p == null || !_picker.Visible) return;
        // Player.Timer counts frames at 24 a second until the first unused ship goes by itself.
        _pickTimer.Text = $"Launching automatically in {Math.Ceiling(p.Timer / (double)Mechanics.Fps)} s · keys 1–{p.Fleet.Length} pick";
        // The buttons are rebuilt only when the fleet or its used slots change.
        string key = string.Join(",", p.Fleet) + string.Concat(p.Used.Select(u => u ? '1' : '0'));
        // An unchanged fleet and unchanged flags keep the existing buttons, so only the countdown
        // text is updated.
        if (key == _pickKey) return;
        _pickKey = key;
        Kit.Clear(_pickSlots);
        for (int k = 0; k < p.Fleet.Length; k++)
        {
            // Copied on each pass; otherwise the lambda below would capture the one loop variable
            // and every button would pick slot p.Fleet.Length.
            int slot = k;
            var def = Ships.All[p.Fleet[k]];
            var pick = Kit.Button($"{k + 1} · {def.Name}", () => { Click?.Invoke(); PickShip?.Invoke(slot); });
            // A used ship stays in the row but disabled, which matches the Used check in
            // PickNumber.
            pick.Disabled = p.Used[k];
            _pickSlots.AddChild(Kit.VBox(4, new ShipIcon(def.Id, Palette.Player(me), 56), pick));
        }
    }

    /// <summary>Number key n picks fleet slot n-1 while the picker is up and that ship is unused.</summary>
    public bool PickNumber(int n)
    {
        // False for a hidden picker, a number outside 1 to the fleet length, or a ship already
        // used; for example, n = 3 on a two-ship fleet returns false without raising anything.
        if (_pickFor == null || !_picker.Visible || n < 1 || n > _pickFor.Fleet.Length || _pickFor.Used[n - 1]) return false;
        // Raises the zero-based slot, as the buttons do, but without Click.
        PickShip?.Invoke(n - 1);
        return true;
    }

    public void SetBanner(string text)
    {
        _banner.Text = text;
        // An empty string hides the banner rather than showing an empty label; Reset relies on
        // this.
        _banner.Visible = text.Length > 0;
    }

    public void OpenChat()
    {
        _chatLine.Visible = true;
        // Focus moves to the line so keystrokes type into it.
        _chatLine.GrabFocus();
    }

    public void CloseChat()
    {
        // Emptied before hiding, so the next OpenChat starts blank; ReleaseFocus hands the
        // keyboard back.
        _chatLine.Text = "";
        _chatLine.ReleaseFocus();
        _chatLine.Visible = false;
    }

    public void AddChat(string? from, string text)
    {
        // A null sender marks a system line, shown in the muted color without a "name: " prefix.
        var line = Kit.Label(from == null ? text : $"{from}: {text}", 13, from == null ? Kit.Muted : Kit.Text);
        line.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _chatLog.AddChild(line);
        // Only the last few lines stay over the battle; the room screen keeps the full log.
        while (_chatLog.GetChildCount() > 6) { var old = _chatLog.GetChild(0); _chatLog.RemoveChild(old); old.QueueFree(); }
    }

    /// <summary>
    /// Neither menu method raises Click or Resume.
    /// </summary>
    public void ToggleMenu() => _menu.Visible = !_menu.Visible;
    public void CloseMenu() => _menu.Visible = false;

    /// <summary>Shows the saved options without raising their change events.</summary>
    public void SetOptions(float volume, bool stepZoom, bool well, bool hitbox)
    {
        // The slider still clamps to 0–1 and snaps to its 0.05 step.
        _volume.SetValueNoSignal(volume);
        _stepZoom.SetPressedNoSignal(stepZoom);
        _well.SetPressedNoSignal(well);
        _hitbox.SetPressedNoSignal(hitbox);
    }

    public string ShowResults(MatchResults results, int me)
    {
        // Outside the player list myTeam is -1, which no winner matches, so a finished match with
        // a winner reads as Defeat.
        int myTeam = me >= 0 && me < results.Players.Length ? results.Players[me].Team : -1;
        // Aborted takes precedence over any winner, and a negative Winner means a draw; otherwise
        // Winner is compared with my team index.
        string verdict = results.Aborted ? "Match ended" : results.Winner < 0 ? "Draw"
            : results.Winner == myTeam ? "Victory!" : "Defeat";
        bool teams = results.Mode == "teams";
        Kit.Clear(_resultsBody);
        // Victory is green and Defeat red; both "Match ended" and "Draw" are gold.
        var title = Kit.Label(verdict, 40, verdict == "Victory!" ? Kit.Good : verdict == "Defeat" ? Kit.Bad : Kit.Gold, bold: true);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        _resultsBody.AddChild(title);
        for (int i = 0; i < results.Players.Length; i++)
        {
            var p = results.Players[i];
            // Colored by player index, the same Palette.Player index that UpdatePicker uses for my
            // ship icons.
            var row = Kit.HBox(12, Kit.Label(p.Name, 16, Palette.Player(i), bold: true));
            // The team tag appears only in teams mode; TeamNames is indexed by the player's team.
            if (teams) row.AddChild(Kit.Tag(Rules.TeamNames[p.Team].ToUpperInvariant(), Palette.Team(p.Team)));
            row.AddChild(Kit.Spacer(expand: true));
            row.AddChild(Kit.Label($"{p.Kills} kills · {p.Dmg} damage · {(p.Alive ? "alive" : "out")}", 14, p.Alive ? Kit.Text : Kit.Muted, true));
            _resultsBody.AddChild(Kit.PanelOf(row, Kit.Panel2));
        }
        _resultsBody.AddChild(Kit.Button("Continue", () => { Click?.Invoke(); ResultsDone?.Invoke(); }, true, true));
        // The menu and the picker are hidden, but the banner and the chat stay as they were.
        _menu.Visible = false;
        _picker.Visible = false;
        _results.Visible = true;
        ResultsOpen = true;
        // The verdict text also goes back to the caller.
        return verdict;
    }
}
