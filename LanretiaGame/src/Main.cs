/*
 * Runs the client from one Godot node. _Ready builds the home, room and in-game screens and wires
 * their events. Each frame, _Process polls the online socket and the local practice channel,
 * passes every received message to Dispatch, and then steps the running match and its view. _conn
 * holds the transport that currently counts, and Dispatch drops most messages from any other
 * connection. Create and join requests wait in _pendingOnline until the socket holds a token, and
 * are then sent after the pilot name. The pilot name, fleet, server address and view options are
 * kept in a config file, and command-line user arguments drive optional test automation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Lanretia.Core;
using Lanretia.Core.Net;
using Lanretia.Core.Sim;
using Lanretia.Game.Audio;
using Lanretia.Game.Battle;
using Lanretia.Game.Net;
using Lanretia.Game.Ui;

namespace Lanretia.Game;

/// <summary>
/// The shell: builds the UI, owns the pilot's config, the mode (practice = PracticeHost over a
/// channel, online = ServerConnection over the socket), and routes server messages to the room or
/// the running ClientMatch. Dev hooks (all opt-in per launch, under --):
///   -- size=WxH --server=URL --name=S --lag=MS --practice
///   -- create|join-code=X --password=S --listed --bots=N --start
/// </summary>
public partial class Main : Node
{
    /// <summary>
    /// Show makes exactly one panel visible for each value; the backdrop is hidden only for Game,
    /// so the battle view can be seen behind the UI.
    /// </summary>
    private enum Screen { Home, Room, Game }
    private const string ConfigPath = "user://lanretia.cfg";

    /// <summary>
    /// Kept in memory for the whole run. Every write path in this class sets its values and then
    /// saves the whole file straight away.
    /// </summary>
    private readonly ConfigFile _cfg = new();
    private Sfx _sfx = null!;
    private CanvasLayer _uiLayer = null!;
    private Control _uiRoot = null!;
    private HomeScreen _home = null!;
    private RoomScreen _roomUi = null!;
    private GameUi _gameUi = null!;
    private VBoxContainer _toasts = null!;
    private ColorRect _backdrop = null!;

    // Networking.
    public const string ProductionServer = "wss://game.example/ws";
    public const string LocalServer = "ws://127.0.0.1:24680/ws"; // dev builds default here

    /// <summary>
    /// Created lazily by EnsureOnline and kept across room changes. Only Disconnect or an edited
    /// server address closes it.
    /// </summary>
    private ServerConnection? _online;
    /// <summary>
    /// Present only in practice mode. Its Local connection is polled each frame alongside the
    /// socket.
    /// </summary>
    private PracticeHost? _practiceHost;
    private Connection? _conn;         // whichever transport the current mode uses
    private bool _practice;
    private Msg? _pendingOnline;       // create/join/quick-deploy waiting for the socket
    /// <summary>
    /// Tick time in ms when the next room-list request is due. Setting it to zero asks for a list
    /// on the next eligible frame.
    /// </summary>
    private double _listAt;
    /// <summary>
    /// Set from the current connection's welcome and compared with the room's HostId to tell
    /// whether this pilot hosts.
    /// </summary>
    private string? _myId;
    /// <summary>
    /// Latest room snapshot. Null means not in a room, which is how Dispatch recognises the first
    /// room message after joining.
    /// </summary>
    private RoomView? _room;

    // Match.
    private ClientMatch? _match;
    private BattleView? _battle;
    /// <summary>
    /// While true, the banner is blanked and the ship picker is no longer refreshed.
    /// </summary>
    private bool _resultsShown;
    private double _lastUsec;
    /// <summary>
    /// Smoothed frame rate shown in the battle stats line. It starts at 60 so the first frames read
    /// sensibly.
    /// </summary>
    private float _fps = 60f;

    // Options (persisted in the config file).
    private float _volume = 0.6f;
    private bool _stepZoom;
    private bool _showWell = true;
    private bool _showHitbox;

    /// <summary>
    /// Milliseconds since engine start as a double; this is the one timebase for polling, dispatch,
    /// the list timer and the practice host.
    /// </summary>
    private static double NowMs => Time.GetTicksUsec() / 1000.0;

    public override void _Ready()
    {
        Controls.RegisterDefaults();
        // The load result is not checked. If the file is missing, the config stays empty and every
        // GetValue below falls back to its default.
        _cfg.Load(ConfigPath);
        _volume = (float)_cfg.GetValue("options", "volume", 0.6f);
        _stepZoom = (bool)_cfg.GetValue("options", "step_zoom", false);
        _showWell = (bool)_cfg.GetValue("options", "show_well", true);
        _showHitbox = (bool)_cfg.GetValue("options", "show_hitbox", false);
        Sfx.Volume = _volume;
        _sfx = new Sfx();
        AddChild(_sfx);

        // Layer 2 draws the UI over anything on lower canvas layers.
        _uiLayer = new CanvasLayer { Layer = 2 };
        AddChild(_uiLayer);
        _uiRoot = new Control
        {
            Theme = Kit.BuildTheme(),
        };
        _uiRoot.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        // Ignore means only the root itself skips mouse events; its child screens still receive
        // them.
        _uiRoot.MouseFilter = Control.MouseFilterEnum.Ignore;
        _uiLayer.AddChild(_uiRoot);

        _backdrop = new ColorRect { Color = Kit.Bg };
        _backdrop.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _uiRoot.AddChild(_backdrop);

        _home = new HomeScreen();
        _uiRoot.AddChild(_home);
        // The random default, such as Pilot437, is used only when no name has been saved.
        _home.NameEdit.Text = (string)_cfg.GetValue("pilot", "name", $"Pilot{GD.RandRange(100, 999)}");
        _home.Practice += StartPractice;
        // An empty password field is sent as null rather than an empty string. Join passes the
        // password through as typed.
        _home.Create += (listed, password) => GoOnline(new Msg("create")
            { Public = listed, Password = password.Length > 0 ? password : null });
        _home.Join += (code, password) => GoOnline(new Msg("join") { Code = code, Password = password });
        // Debug builds default to the local server and others to production, unless an address was
        // saved earlier.
        _home.ServerUrl = (string)_cfg.GetValue("net", "server",
            OS.IsDebugBuild() ? LocalServer : ProductionServer);
        // Persist the edited address (private servers, dev overrides) and reconnect to it right away.
        _home.ServerChanged += (url) =>
        {
            // An empty or unchanged address is ignored, so retyping the same URL does not drop a
            // working socket.
            if (url.Length == 0 || url == _online?.Url) return;
            _cfg.SetValue("net", "server", url);
            _cfg.Save(ConfigPath);
            _online?.Close();
            _online = null;
            EnsureOnline();
            // A create or join still waiting for the socket goes out on the new one, so its
            // replies are this mode's.
            if (_pendingOnline != null) _conn = _online;
        };

        _roomUi = new RoomScreen();
        _uiRoot.AddChild(_roomUi);
        // Room actions go to whichever transport is current and are dropped when there is none.
        _roomUi.Send += (m) => _conn?.Send(m);
        _roomUi.Leave += LeaveToHome;
        _roomUi.Click += () => _sfx.Play("ui", 0.6f);
        _roomUi.Toast += Toast;
        _roomUi.FleetChanged += (fleet) =>
        {
            _cfg.SetValue("pilot", "fleet", fleet);
            _cfg.Save(ConfigPath);
        };

        _gameUi = new GameUi();
        _uiRoot.AddChild(_gameUi);
        _gameUi.Click += () => _sfx.Play("ui", 0.6f);
        // The ship picker is a live mid-match selection.
        _gameUi.PickShip += (slot) => _match?.SelectShip(slot);
        _gameUi.Chat += (text) => _conn?.Send(new Msg("chat") { Text = text });
        _gameUi.Resume += _gameUi.CloseMenu;
        _gameUi.EndMatch += () =>
        {
            // Only asks the server to end the match. The results come later as an "over" message.
            _conn?.Send(new Msg("end"));
            _gameUi.CloseMenu();
        };
        _gameUi.LeaveMatch += LeaveToHome;
        _gameUi.ResultsDone += BackToRoom;
        // A volume change takes effect at once through the static Sfx.Volume. The other three
        // options go through ApplyOptions, which also updates a live battle view.
        _gameUi.VolumeChanged += (v) =>
        {
            _volume = v;
            Sfx.Volume = v;
            SaveOptions();
        };
        _gameUi.StepZoomChanged += (v) => { _stepZoom = v; ApplyOptions(); };
        _gameUi.WellChanged += (v) => { _showWell = v; ApplyOptions(); };
        _gameUi.HitboxChanged += (v) => { _showHitbox = v; ApplyOptions(); };
        // Seeds the in-game menu with the values loaded from the config.
        _gameUi.SetOptions(_volume, _stepZoom, _showWell, _showHitbox);

        _toasts = Kit.VBox(8);
        _toasts.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.TopRight);
        _toasts.GrowHorizontal = Control.GrowDirection.Begin;
        // With top-right anchors and leftward growth, the offset keeps the toast column 16 px in
        // from the right edge and 16 px down.
        _toasts.Position = new Vector2(-16, 16);
        _toasts.MouseFilter = Control.MouseFilterEnum.Ignore;
        _uiRoot.AddChild(_toasts);

        Show(Screen.Home);
        _lastUsec = Time.GetTicksUsec();
        // Runs last so the dev hooks act on fully wired screens. _dev was already filled in
        // _EnterTree, which Godot calls before _Ready.
        DevBoot();
    }

    private void Show(Screen s)
    {
        _home.Visible = s == Screen.Home;
        _roomUi.Visible = s == Screen.Room;
        _gameUi.Visible = s == Screen.Game;
        _backdrop.Visible = s != Screen.Game;
        // Every screen change turns ship controls off. During a match, _Process turns them back on
        // each frame, so lobby and menu screens never steer a ship.
        Controls.Enabled = false;
    }

    private void Toast(string text)
    {
        // Each toast stays for 4 s, fades its alpha to zero over 0.4 s, and then frees itself; the
        // VBox closes the gap.
        var panel = Kit.PanelOf(Kit.Label(text, 14), new Color("#0e1428"));
        panel.CustomMinimumSize = new Vector2(280, 0);
        _toasts.AddChild(panel);
        var tween = panel.CreateTween();
        tween.TweenInterval(4.0);
        tween.TweenProperty(panel, "modulate:a", 0f, 0.4);
        tween.TweenCallback(Callable.From(panel.QueueFree));
    }

    private string PilotName()
    {
        // Cleans the typed name, falling back to "Pilot", and saves it, so every name sent to a
        // server is the cleaned one.
        string name = Rules.CleanName(_home.NameEdit.Text, "Pilot");
        _cfg.SetValue("pilot", "name", name);
        _cfg.Save(ConfigPath);
        return name;
    }

    private void SaveOptions()
    {
        _cfg.SetValue("options", "volume", _volume);
        _cfg.SetValue("options", "step_zoom", _stepZoom);
        _cfg.SetValue("options", "show_well", _showWell);
        _cfg.SetValue("options", "show_hitbox", _showHitbox);
        _cfg.Save(ConfigPath);
    }

    private void ApplyOptions()
    {
        // Between matches there is no battle view. The fields still hold the values, and
        // StartMatch passes them to the next BattleView.
        if (_battle != null)
        {
            _battle.StepZoom = _stepZoom;
            _battle.ShowWell = _showWell;
            _battle.ShowHitbox = _showHitbox;
        }
        SaveOptions();
    }

    // --- Modes & transport ------------------------------------------------

    private void EnsureOnline()
    {
        // Repeated calls do nothing while a socket object exists. An empty address field falls
        // back to the production server.
        if (_online != null) return;
        string url = _home.ServerUrl.Length > 0 ? _home.ServerUrl : ProductionServer;
        _online = new ServerConnection(url) { Name = PilotName() };
        _home.Status = _online.Status;
    }

    private void StartPractice()
    {
        _sfx.Play("ui", 0.6f);
        // The previous mode's room and match are torn down before _conn is switched to the
        // practice channel.
        LeaveRoom();
        _practice = true;
        _practiceHost = new PracticeHost();
        // The practice host's local end behaves like a server connection, so Dispatch handles it
        // the same way.
        _conn = _practiceHost.Local;
        _conn.Name = PilotName();
        // The welcome + the room view arrive on the next frames like any connection's would.
    }

    private void GoOnline(Msg request)
    {
        _sfx.Play("ui", 0.6f);
        LeaveRoom();
        EnsureOnline();
        _practice = false;
        _conn = _online;
        _pendingOnline = request;
        // If the socket has already been welcomed and holds a token, the request goes out now.
        // Otherwise the socket's welcome in Dispatch triggers FlushPending.
        if (_online!.Connected && _online.Token != null) FlushPending();
        else _home.Status = "Connecting to server…";
    }

    private void FlushPending()
    {
        if (_pendingOnline == null || _online == null) return;
        // The name is sent ahead of the create or join, so the room sees the current, cleaned
        // name.
        _online.Send(new Msg("name") { Name = PilotName() });
        _online.Send(_pendingOnline);
        _pendingOnline = null;
    }

    private void LeaveRoom()
    {
        EndMatchView();
        // In practice mode the host is dropped and the socket is left untouched. Online, "leave"
        // is sent only when actually in a room.
        if (_practice)
        {
            _practiceHost = null;
        }
        else if (_room != null)
        {
            _online?.Send(new Msg("leave")); // back to browsing; the socket (if up) stays
        }
        // Clearing _room and _myId makes the next room message count as a first arrival again.
        _conn = null;
        _practice = false;
        _pendingOnline = null;
        _room = null;
        _myId = null;
        _roomUi.ClearChat();
    }

    private void Disconnect()
    {
        LeaveRoom();
        _online?.Close();
        _online = null;
    }

    /// <summary>Back to the home screen and the open-room browser.</summary>
    private void LeaveToHome()
    {
        LeaveRoom();
        Show(Screen.Home);
        // Recreates the socket if it was closed. Zeroing _listAt requests the room list as soon as
        // the socket is welcomed.
        EnsureOnline();
        _home.Status = _online?.Status ?? "";
        _listAt = 0;
    }

    private string Subtitle()
    {
        // Shown under the room title: the practice label, the socket status while it is not
        // connected, or nothing.
        if (_practice) return "offline practice";
        return _online != null && !_online.Connected ? _online.Status : "";
    }

    // --- Message routing ---------------------------------------------------

    /// <summary>Application messages from whichever transport is active. Each surface only acts on
    /// messages from ITS current connection (a ghost superseded after a resume mustn't leak in);
    /// the stale socket's eventual _dropped is ignored — the new one already owns the room.</summary>
    private void Dispatch(Connection from, Msg m, double now)
    {
        bool mine = from == _conn;
        // Messages that are not from _conn pass this gate only if they are welcome, rooms,
        // _dropped or error. For example, a late room message from the socket after switching to
        // practice is dropped here.
        if (!mine && m.T is not ("welcome" or "rooms" or "_dropped" or "error")) return;
        switch (m.T)
        {
            case "welcome":
                // _myId is taken only from the current connection. The token is stored on
                // whichever connection sent the welcome, and its old token is kept if none is
                // supplied.
                if (m.Id != null && from == _conn) _myId = m.Id;
                from.Token = m.Token ?? from.Token;
                // A welcome on the socket is the moment a waiting create or join can be sent.
                if (from == _online) FlushPending();
                break;
            case "rooms":
                _home.SetRooms(m.Rooms ?? []);
                break;
            case "left":
                break;
            case "_dropped":
                // Warns only when the dropped connection is current and a room is open. A drop
                // while browsing stays silent.
                if (from == _conn && _room != null)
                    Toast("Lost connection to the server — reconnecting…");
                break;
            case "room":
                // Work on the first room message only: send the saved fleet, trimmed to fit this
                // room's settings, and in practice, when this pilot sits alone, request one normal
                // bot.
                bool first = _room == null;
                _room = m.Room!;
                if (first)
                {
                    var fleet = Rules.SanitizeFleet(_cfg.GetValue("pilot", "fleet", Array.Empty<string>()).AsStringArray(), _room.Settings);
                    if (fleet.Length > 0) _conn?.Send(new Msg("fleet") { Ships = fleet });
                    if (_practice && _room.Slots.Length == 1) _conn?.Send(new Msg("addBot") { Level = "normal" });
                }
                // Only a lobby-phase update with no match view moves to the room screen. While
                // results are showing, the view stays until ResultsDone.
                if (_room.Phase == "lobby" && _match == null) Show(Screen.Room);
                _roomUi.Render(_room, _myId, Subtitle());
                break;
            case "chat":
                _roomUi.AddChat(m.From, m.Text ?? "");
                if (_match != null)
                {
                    _gameUi.AddChat(m.From, m.Text ?? "");
                    if (m.From != null) _sfx.Play("ui", 0.4f);
                }
                break;
            case "error":
                // Errors are shown when they come from the current connection, or when no
                // connection is current.
                if (from == _conn || _conn == null) Toast(m.Error ?? "Error");
                // A refused first join drops us back to the browser.
                if (_room == null && from == _online) _conn = null;
                break;
            case "kicked":
                Toast("You were removed from the room.");
                LeaveToHome();
                break;
            case "closed":
                Toast(m.Text ?? "The room was closed.");
                LeaveToHome();
                break;
            // Match messages go to the match when one is running.
            case "start":
                StartMatch(m);
                break;
            case "over":
                // ShowResults returns the verdict text, and that text chooses between the win and
                // lose sounds.
                if (_match != null && m.Results != null)
                {
                    _resultsShown = true;
                    string verdict = _gameUi.ShowResults(m.Results, _match.Me);
                    _sfx.Play(verdict == "Victory!" ? "win" : "lose", 0.8f);
                }
                break;
            case "pong":
                break;
            default:
                // Everything else is match traffic. It is handed to the match with the frame's
                // timestamp, or dropped when no match runs.
                _match?.Handle(m, now);
                break;
        }
    }

    private void StartMatch(Msg start)
    {
        EndMatchView();
        // A local copy, so the match's send and RTT callbacks stay on the connection the match
        // started on, even if _conn changes later.
        var conn = _conn!;
        _match = new ClientMatch(start, (m) => conn.Send(m), () => conn.RttMs, Controls.Sample);
        _battle = new BattleView { Sfx = _sfx, StepZoom = _stepZoom, ShowWell = _showWell, ShowHitbox = _showHitbox };
        AddChild(_battle);
        // Makes the battle view the first child of this node.
        MoveChild(_battle, 0);
        // Falls back to seed 1 when the start message carries no seed.
        _battle.Reset(_match.Confirmed, start.Seed ?? 1);
        _gameUi.Reset(_room?.HostId == _myId);
        _resultsShown = false;
        Show(Screen.Game);
        _sfx.Play("warp", 0.6f);
    }

    private void EndMatchView()
    {
        // QueueFree defers the view's deletion to the end of the frame. Clearing both fields stops
        // _Process from touching the match at once.
        _match = null;
        _battle?.QueueFree();
        _battle = null;
    }

    private void BackToRoom()
    {
        EndMatchView();
        if (_room != null)
        {
            Show(Screen.Room);
            _roomUi.Render(_room, _myId, Subtitle());
        }
        else Show(Screen.Home);
    }

    // --- Frame --------------------------------------------------------------

    public override void _Process(double delta)
    {
        double now = NowMs;
        // Frame time comes from the tick clock rather than the engine's delta, capped at 0.1 s.
        ulong usec = Time.GetTicksUsec();
        // Example: a 250 ms stall yields dt 0.1, while a normal 16,667 µs frame yields about
        // 0.0167.
        float dt = (float)Math.Min(0.1, (usec - _lastUsec) / 1e6);
        _lastUsec = usec;
        // An exponential average giving 5% weight to each frame. The 0.001 floor caps any single
        // frame's reading at 1000 fps.
        _fps = _fps * 0.95f + (1f / Math.Max(dt, 0.001f)) * 0.05f;
        DevProcess(dt);

        // The practice host is updated before polling, so anything it queues is read in this same
        // frame.
        _practiceHost?.Update(now);
        if (_home.Visible) EnsureOnline();

        // Both transports are drained every frame, even the one that is not current, so their
        // welcome, rooms and error messages still reach Dispatch.
        foreach (var conn in new Connection?[] { _online, _practiceHost?.Local })
        {
            if (conn == null) continue;
            conn.Poll(now);
            while (conn.TryReceive(out var m)) Dispatch(conn, m, now);
        }

        if (_home.Visible && _online != null)
        {
            // While a request is pending, the "Connecting to server…" status is not overwritten.
            if (_pendingOnline == null) _home.Status = _online.Status;
            if (_online.Connected && _online.Token != null && now >= _listAt)
            {
                // Refreshes the room browser every 4 s, only while the home screen shows and the
                // socket has been welcomed.
                _listAt = now + 4000;
                _online.Send(new Msg("list"));
            }
        }

        if (_match != null && _battle != null)
        {
            // Order matters here: controls are enabled and latched first, then the match steps by
            // dt in milliseconds, then prediction runs on top of it. Display reflects the result.
            Controls.Enabled = !_gameUi.Typing && !_gameUi.MenuOpen && !_gameUi.ResultsOpen;
            Controls.Latch();
            _match.Update(dt * 1000);
            _match.Predict();
            var state = _match.Display;
            _battle.Stats = $"{(_practice ? "offline" : $"ping {Math.Round(_conn?.RttMs ?? 0)}ms")}" +
                $" · predict {_match.PredictedFrames}f · {Math.Round(_fps)}fps" +
                (_match.Desyncs > 0 ? $" · resyncs {_match.Desyncs}" : "");
            _battle.Render(state, _match.Me, (float)_match.Alpha, _match.TakeEvents(), dt);
            if (!_resultsShown) _gameUi.UpdatePicker(state, _match.Me);

            // Me can be past the end of Players, for example before a full state arrives; me is
            // then null.
            var me = _match.Me < state.Players.Count ? state.Players[_match.Me] : null;
            // The first matching case wins: syncing, then the first 30 frames, then spectating
            // when this fleet is out and the battle is not over, then the end countdown.
            string banner = _match.PredictedFrame == null || _match.AwaitingSnapshot ? "Synchronising…"
                : state.Frame < 30 ? "Warping in — good hunting"
                : me is { Status: PlayerStatus.Out } && !state.Over ? "Fleet destroyed — spectating"
                : state.OverTimer > 0 ? "Battle decided…" : "";
            _gameUi.SetBanner(_resultsShown ? "" : banner);
        }
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Acts only on fresh key presses during a match. Held-key echoes are ignored.
        if (_match == null || e is not InputEventKey { Pressed: true, Echo: false } key) return;
        if (key.PhysicalKeycode == Key.Escape)
        {
            // Escape closes chat first. Otherwise it toggles the menu, unless the results are
            // open.
            if (_gameUi.Typing) _gameUi.CloseChat();
            else if (!_gameUi.ResultsOpen) _gameUi.ToggleMenu();
            GetViewport().SetInputAsHandled();
        }
        else if ((key.PhysicalKeycode is Key.Enter or Key.KpEnter) && !_gameUi.Typing)
        {
            _gameUi.OpenChat();
            GetViewport().SetInputAsHandled();
        }
        else if (key.PhysicalKeycode is >= Key.Key1 and <= Key.Key9 && !_gameUi.Typing
                 && _gameUi.PickNumber((int)key.PhysicalKeycode - (int)Key.Key0))
        {
            GetViewport().SetInputAsHandled();
        }
    }

    // --- Quit -------------------------------------------------------------

    public override void _Notification(int what)
    {
        // On window close, leaves the room (sending "leave" if online in one) and closes the
        // socket.
        if (what == NotificationWMCloseRequest) Disconnect();
    }

    // --- Dev hooks ---------------------------------------------------------

    private Dictionary<string, string>? _dev;
    /// <summary>
    /// Seconds of dev time, built from the capped frame dt, so a long stall advances it by at most
    /// 0.1 s.
    /// </summary>
    private double _devT;
    private double _devShotAt;
    private int _devShotN;
    private bool _devStarted, _devReadied, _devJoined, _devCodeWritten;
    private int _devBotsAdded;
    private int _devFlyBits;      // held-input bitmask the random-flight hook feeds via Godot's
    private double _devFlyUntil;  // global input state
    /// <summary>
    /// The fixed seed makes the random flight repeat the same sequence on every run.
    /// </summary>
    private readonly Random _devRng = new(1);

    /// <summary>
    /// A flag given without "=" maps to an empty string, so DevHas tests for presence and Dev
    /// returns the value.
    /// </summary>
    private string? Dev(string key) => _dev != null && _dev.TryGetValue(key, out var v) ? v : null;
    private bool DevHas(string key) => _dev != null && _dev.ContainsKey(key);

    public override void _EnterTree()
    {
        var args = OS.GetCmdlineUserArgs(); // everything after --
        if (args.Length == 0) return;
        _dev = [];
        foreach (var a in args)
        {
            var kv = a.TrimStart('-').Split('=', 2);
            _dev[kv[0]] = kv.Length > 1 ? kv[1] : "";
        }
        // Only a value of the form "1280x720" resizes the window. Any other shape is ignored.
        if (Dev("size") is { } size && size.Split('x') is [var w, var h])
            DisplayServer.WindowSetSize(new Vector2I(int.Parse(w), int.Parse(h)));
    }

    private void DevBoot()
    {
        if (_dev == null) return;
        GD.Print("[dev] args: " + string.Join(" ", _dev.Select(kv => $"{kv.Key}={kv.Value}")));
        if (Dev("name") is { } name) _home.NameEdit.Text = name;
        if (Dev("server") is { } url) _home.ServerUrl = url;
        // These set the fields only. They are not saved, and the next BattleView picks them up.
        if (DevHas("stepzoom")) _stepZoom = true;
        if (DevHas("hitbox")) _showHitbox = true;
        // If both are given, practice takes precedence over create.
        if (DevHas("practice")) StartPractice();
        else if (DevHas("create")) GoOnline(new Msg("create")
            { Public = DevHas("listed"), Password = Dev("password") });
        // The lag setting applies to the socket and creates it if needed, even in practice mode.
        if (double.TryParse(Dev("lag"), out double lag))
        {
            EnsureOnline();
            _online!.LagMs = lag;
        }
    }

    /// <summary>Dev automation: join-by-code, bot seeding, host start, fleet builds, periodic
    /// screenshots, and synthetic play that plays THIS client. fly holds one manoeuvre + fire for
    /// a stretch, then re-rolls — a deterministic-random driver that exercises turn/fire/sidesteps.</summary>
    private void DevProcess(double dt)
    {
        if (_dev == null) return;
        _devT += dt;

        // Join a known room by code (client or Godot-test host). Codes are 4-char; "@path" reads
        // the code from a file, picking up whatever a host run wrote.
        if (Dev("join-code") is { } jc && !_devJoined)
        {
            // An "@file" code that is missing or not yet the right length is retried every frame.
            // _devJoined stops further tries once a join is sent.
            string? code = jc;
            if (jc.StartsWith('@'))
            {
                string path = jc[1..];
                code = Godot.FileAccess.FileExists(path)
                    ? Godot.FileAccess.GetFileAsString(path).Trim()
                    : null;
            }
            if (code is { Length: RoomServer.CodeLength })
            {
                _devJoined = true;
                GoOnline(new Msg("join") { Code = code, Password = Dev("password") });
            }
        }
        // Writes the room code once, as soon as a room with a non-empty code is known.
        if (_room is { } room0 && Dev("code-out") is { } codeOut && !_devCodeWritten && room0.Code.Length > 0)
        {
            _devCodeWritten = true;
            using var cf = Godot.FileAccess.Open(codeOut, Godot.FileAccess.ModeFlags.Write);
            cf.StoreString(room0.Code);
            GD.Print("[dev] room code " + room0.Code);
        }

        if (_room is { } room && _match == null && _conn != null)
        {
            bool host = room.HostId == _myId;
            // The host requests at most one bot per frame, until the "bots" count is reached or
            // the room is full.
            if (host && _devBotsAdded < (int.TryParse(Dev("bots"), out int bn) ? bn : 0)
                && room.Slots.Length < room.MaxPlayers)
            {
                _devBotsAdded++;
                _conn.Send(new Msg("addBot") { Level = Dev("bot-level") ?? "hard" });
            }
            var me = room.Slots.FirstOrDefault(s => s.Id == _myId);
            // The fleet is resent every frame while the slot's fleet differs from the build, and
            // stops once ready or start has been sent.
            if (Dev("fleet") is { } fl && me != null && !_devReadied && !_devStarted
                && string.Join(",", me.Fleet) != fl)
                _conn.Send(new Msg("fleet") { Ships = fl.Split(',') });
            // A guest's ready is held until its fleet matches the build.
            if (DevHas("ready") && !host && !_devReadied && me != null
                && (Dev("fleet") == null || string.Join(",", me.Fleet) == Dev("fleet")))
            {
                _devReadied = true;
                _conn.Send(new Msg("ready") { V = 1 });
            }
            // need is the start-when count, else 1 when "start" is given, else 0. Example:
            // start-when=2 waits for two human slots.
            int need = int.TryParse(Dev("start-when"), out int sw) ? sw : DevHas("start") ? 1 : 0;
            // Bots and the host never need to be ready.
            bool humansReady = room.Slots.All(s => s.Kind == "bot" || s.Id == room.HostId || s.Ready);
            if (host && !_devStarted && need > 0
                && room.Slots.Count(s => s.Kind == "human") >= need
                && _devBotsAdded >= (int.TryParse(Dev("bots"), out int b0) ? b0 : 0) && humansReady
                // Leave the guest a beat to click Ready on its own account first.
                && _devT > 1.5)
            {
                _devStarted = true;
                _conn.Send(new Msg("start"));
            }
        }

        // With "again", finished results return straight to the room and clear the start and ready
        // latches, so the next round starts automatically.
        if (_resultsShown && DevHas("again")) { _resultsShown = false; BackToRoom(); _devStarted = _devReadied = false; }

        // --- Synthetic play: inject this client's own controls through Godot's global input
        // state, which Controls reads. Only set actions this pass owns; release the rest.
        if (DevHas("fly") && _match != null)
        {
            // Example: NextDouble 0.5 holds the manoeuvre for 0.3 + 0.45 = 0.75 s.
            if (_devT >= _devFlyUntil)
            {
                // Hold one manoeuvre for a stretch (0.3–1.2 s) with fire held throughout. The
                // match keeps running between inputs, so the ship sweeps new lanes as the well
                // turns underneath — enough to exercise the dodge/aim/respond loop.
                _devFlyUntil = _devT + 0.3 + _devRng.NextDouble() * 0.9;
                // Next(6) returns 0–5; 5 falls to the default arm.
                _devFlyBits = _devRng.Next(6) switch
                {
                    0 => Buttons.Thrust,                          // forward
                    1 => Buttons.Thrust | Buttons.Left,          // forward + turn left
                    2 => Buttons.Right,                           // turn right
                    3 => Buttons.Left,                            // turn left
                    4 => Buttons.Thrust | Buttons.Special,       // forward + special
                    _ => 0,                                        // drift
                };
                _devFlyBits |= Buttons.Weapon; // always fire
            }
            (string Action, int Bit)[] keys =
            [
                (Controls.Thrust, Buttons.Thrust), (Controls.Left, Buttons.Left),
                (Controls.Right, Buttons.Right), (Controls.Fire, Buttons.Weapon), (Controls.Special, Buttons.Special),
            ];
            // Every action is pressed or released each frame, so nothing stays held from the
            // previous roll.
            foreach (var key in keys)
                if ((_devFlyBits & key.Bit) != 0) Input.ActionPress(key.Action);
                else Input.ActionRelease(key.Action);
            _gameUi.PickNumber(1); // keep the picker on the first ship
        }

        // Periodic screenshots every shot-every seconds (default 3).
        if (Dev("shots") is { } dir)
        {
            // Parsed with the invariant culture, so "2.5" reads the same in every locale. The
            // default is 3 s.
            double every = double.TryParse(Dev("shot-every"), System.Globalization.CultureInfo.InvariantCulture, out var se) ? se : 3.0;
            if (_devT >= _devShotAt && _devT > 1.0) // let title animations settle first
            {
                _devShotAt = _devT + every;
                DirAccess.MakeDirRecursiveAbsolute(dir);
                var img = GetViewport().GetTexture().GetImage();
                // Example: dir "out", name "a" gives out/a-00.png, then out/a-01.png. The counter
                // is at least two digits.
                string file = $"{dir}/{Dev("name") ?? "shot"}-{_devShotN++:00}.png";
                img.SavePng(file);
                GD.Print($"[dev] shot {file}" + (_match != null
                    ? $" frame={_match.ConfirmedFrame} predict={_match.PredictedFrames} desyncs={_match.Desyncs}"
                    : ""));
            }
        }

        // Auto-exit after a set time: logs final sync state and ends the process cleanly.
        if (double.TryParse(Dev("quit-after"), System.Globalization.CultureInfo.InvariantCulture, out var qa) && _devT >= qa)
        {
            // Logs the final sync state only when a match is running.
            if (_match != null)
                GD.Print($"[dev] final frame={_match.ConfirmedFrame} desyncs={_match.Desyncs} rtt={_conn?.RttMs:0}");
            // Clearing _dev stops all dev steps on any frame left before quit. Disconnect sends
            // "leave" if in an online room and closes the socket.
            _dev = null;
            Disconnect();
            GetTree().Quit();
        }
    }
}
