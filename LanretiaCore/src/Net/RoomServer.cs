using System.Security.Cryptography;

namespace Lanretia.Core.Net;

/// <summary>
/// The whole matchmaking service. Speaks the same wire to everyone.
/// Transport-agnostic: hand it bytes that arrived from connection <c>id</c>, send what it returns.
/// You give every connection a stable int id, up to you (a counter, an ENet peer id, a socket).
///
/// Protocol, lobby-less until join:
///   client hello{name, token}     -> welcome{token, name}
///   client list                   -> rooms{rooms[]}                         (public rooms only, capped)
///   client create{name, v, public, password}  -> (the room answers, and you are now IN it)
///   client join{code, password}   -> (the room answers)  or  error{why}
///   client name{name}             -> retitles you
///   whatever the room speaks is passed on to it while you are in it
///   client leave                  -> left, back to the room list on this connection
///   when the room closes for them: closed{text}
///
/// Your token is your seat. A reconnect that says hello with the same token is put back in its room.
/// </summary>
public sealed class RoomServer
{
    public const int CodeLength = 4;
    private const string CodeChars = "ABCDEFGHJKLMNPQRSTUVWXYZ"; // no I / O so it survives being read aloud
    private const int MaxMessagesPerSecond = 200;      // per connection
    private const int MaxFailedJoinsPerMinute = 10;
    private const int MaxPasswordLength = 32;

    private readonly Action<int, byte[]> _send;
    private readonly Dictionary<int, Conn> _conns = new();
    private readonly Dictionary<string, Session> _rooms = new();        // code -> room
    private readonly Dictionary<string, string> _roomOfToken = new();   // token -> room code
    private double _now;

    public int RoomCount => _rooms.Count;
    public int ConnectionCount => _conns.Count;
    /// <summary>Keep this modest so a flood of create{} cannot build a million empty rooms.</summary>
    public int MaxRooms { get; init; } = 500;
    /// <summary>One line per room created or closed, for a hosted service's journal. Leave it null if you do not care.</summary>
    public Action<string>? Log { get; init; }

    public RoomServer(Action<int, byte[]> send) => _send = send;

    private void Send(int conn, Msg m) => _send(conn, m.Encode());

    public void OnConnect(int conn) => _conns[conn] = new Conn { Id = conn, BudgetAt = _now };

    public void OnDisconnect(int conn)
    {
        if (!_conns.Remove(conn, out var c)) return;
        if (c.Room != null && _rooms.TryGetValue(c.Room, out var r)) r.OnDisconnect(conn);
    }

    public void OnMessage(int conn, byte[] data)
    {
        if (!_conns.TryGetValue(conn, out var c)) return;
        // The message budget is a fixed window rather than a sliding one, so a client can send up
        // to 200 at the end of one window and 200 more at the start of the next. Time only
        // advances through Update, so the window is as coarse as the update rate.
        if (_now - c.BudgetAt > 1000) { c.BudgetAt = _now; c.Budget = 0; }
        if (++c.Budget > MaxMessagesPerSecond) return;                 // a flood is the client's problem, we just stop listening
        var m = Msg.Decode(data);
        if (m == null) return;

        switch (m.T)
        {
            case "ping": Send(conn, new Msg("pong") { Ts = m.Ts }); return;   // latency: client times the round trip
            case "hello": Hello(c, m); return;
        }
        if (!c.Hello) return;

        // A room can drop this player's seat or close between ticks. Clearing the stale room here
        // lets list, create and join work again without waiting for Update to sweep closed rooms.
        if (c.Room != null && (!_rooms.TryGetValue(c.Room, out var stale) || !stale.HasToken(c.Token)))
        { _roomOfToken.Remove(c.Token); c.Room = null; }               // the room closed while we were not looking

        if (c.Room == null)
        {
            switch (m.T)
            {
                case "list": Send(conn, new Msg("rooms") { Rooms = ListRooms() }); return;
                case "create": Create(c, m); return;
                case "join": Join(c, m); return;
                case "name": c.Name = Rules.CleanName(m.Name, c.Name); return;   // between games
            }
            return;
        }

        if (!_rooms.TryGetValue(c.Room, out var room)) { c.Room = null; return; }
        switch (m.T)
        {
            case "name": c.Name = Rules.CleanName(m.Name, c.Name); break;
        }
        room.OnMessage(conn, m);
        // The room sees leave before the seat mapping is dropped, so it can release the seat while
        // the connection is still known to be in it.
        if (m.T == "leave") { _roomOfToken.Remove(c.Token); c.Room = null; Send(conn, new Msg("left")); }
    }

    private void Hello(Conn c, Msg m)
    {
        c.Name = Rules.CleanName(m.Name, c.Name);
        // A second hello only renames. It never changes the token, so a connection cannot switch
        // seats midway.
        if (c.Hello) return;                                           // already hello'd; name updates ride on name{}
        c.Hello = true;
        // A client token of 16 to 64 characters is kept as it is, which lets a reconnect reclaim
        // its seat. Anything else gets a fresh 32-character lowercase hex token from 16 random
        // bytes.
        c.Token = m.Token is { Length: >= 16 and <= 64 } t ? t : RandomToken();
        Send(c.Id, new Msg("welcome") { Token = c.Token, Name = c.Name });

        // Reconnect: if this token is still somebody's seat, put them back in it before doing anything else.
        if (_roomOfToken.TryGetValue(c.Token, out var code) && _rooms.TryGetValue(code, out var room)
            && room.HasToken(c.Token))
        { c.Room = code; room.OnMessage(c.Id, new Msg("hello") { Name = c.Name, Token = c.Token }); }
    }

    /// <summary>
    /// An overlong password is cut to 32 characters rather than refused. The room's and the
    /// joiner's pass through here alike, so the full longer string still matches.
    /// </summary>
    private static string? CleanPassword(string? password)
    {
        password = password?.Trim();
        return password?.Length > MaxPasswordLength ? password[..MaxPasswordLength] : password;
    }

    private static string RandomToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    // ---- rooms ----------------------------------------------------------

    /// <summary>Open public rooms, lobbies before running matches, fuller rooms first, capped at 100.</summary>
    private RoomInfo[] ListRooms()
        => _rooms.Values.Where(r => r.IsPublic && !r.Closed)
            .OrderBy(r => r.InGame).ThenByDescending(r => r.HumanCount)
            .Take(100)
            .Select(r => new RoomInfo
            {
                Code = r.Code,
                Name = r.Name,
                Host = r.HostName,
                Mode = r.Settings.Mode,
                Phase = r.InGame ? "game" : "lobby",
                Players = r.SlotCount,
                MaxPlayers = r.MaxPlayers,
                Locked = !string.IsNullOrEmpty(r.Password),
            }).ToArray();

    private string NewCode()
    {
        string code;
        // A code has 24 choices for each of 4 positions, which gives 331,776 codes. With MaxRooms
        // at 500 the retry loop rarely runs more than once.
        do { code = new string(Enumerable.Range(0, CodeLength).Select(_ => CodeChars[RandomNumberGenerator.GetInt32(CodeChars.Length)]).ToArray()); }
        while (_rooms.ContainsKey(code));                              // never hand out a code that is in use
        return code;
    }

    private void Create(Conn c, Msg m)
    {
        if (_rooms.Count >= MaxRooms) { Send(c.Id, new Msg("error") { Error = "The server is full right now. Try again in a bit." }); return; }
        var password = CleanPassword(m.Password);
        var title = Rules.CleanName(m.Name, c.Name + "'s room");
        if (title.Length > 24) title = title[..24];
        var code = NewCode();
        // The player count comes from V, defaults to 4 and is clamped to the range 1 to 4.
        var room = new Session(title, Math.Clamp(m.V ?? Rules.MaxPlayers, 1, Rules.MaxPlayers), _send, false)
        {
            Code = code, IsPublic = m.Public ?? false, Password = string.IsNullOrEmpty(password) ? null : password,
        };
        // The room is registered before Enter, so it counts toward MaxRooms even if its hello is
        // refused. Update removes it only once it reports itself Closed.
        _rooms[code] = room;
        Log?.Invoke($"room {code} created by {c.Name} ({(room.IsPublic ? "public" : "private")}{(room.Password != null ? ", password" : "")}); {_rooms.Count} rooms");
        Enter(c, room);
    }

    private void Join(Conn c, Msg m)
    {
        string code = (m.Code ?? "").Trim().ToUpperInvariant();
        // Failed joins use a separate one-minute window. Only an unknown code or a wrong password
        // counts as a failure; a running or full room does not.
        if (_now - c.FailAt > 60_000) { c.FailAt = _now; c.Fails = 0; }
        if (c.Fails >= MaxFailedJoinsPerMinute) { Send(c.Id, new Msg("error") { Error = "Too many attempts. Wait a minute and try again." }); return; }
        if (!_rooms.TryGetValue(code, out var room) || room.Closed)
        { c.Fails++; Send(c.Id, new Msg("error") { Error = $"No room with code {code}." }); return; }
        // The password check comes before the in-game and full checks, so a guesser cannot learn a
        // locked room's state without the password.
        if (room.Password != null && room.Password != CleanPassword(m.Password))
        { c.Fails++; Send(c.Id, new Msg("error") { Error = string.IsNullOrEmpty(m.Password) ? "That room needs a password." : "Wrong password." }); return; }
        if (room.InGame) { Send(c.Id, new Msg("error") { Error = "That match is already in progress." }); return; }
        if (room.IsFull) { Send(c.Id, new Msg("error") { Error = "That room is full." }); return; }
        Enter(c, room);
    }

    private void Enter(Conn c, Session room)
    {
        room.OnMessage(c.Id, new Msg("hello") { Name = c.Name, Token = c.Token });
        // Seating is decided by the room. The token counts as seated only if the room now holds
        // it.
        if (!room.HasToken(c.Token)) return;                          // the room refused
        c.Room = room.Code;
        _roomOfToken[c.Token] = room.Code;
    }

    // ---- time -----------------------------------------------------------

    public void Update(double nowMs)
    {
        _now = nowMs;
        List<string>? dead = null;
        // Closed rooms are only collected during the loop and removed after it, because removing
        // entries from a dictionary while enumerating it throws.
        foreach (var (code, room) in _rooms)
        {
            room.Update(nowMs);
            if (room.Closed) (dead ??= new()).Add(code);
        }
        if (dead == null) return;
        foreach (var code in dead)
        {
            _rooms.Remove(code);
            foreach (var k in _roomOfToken.Where(kv => kv.Value == code).Select(kv => kv.Key).ToList()) _roomOfToken.Remove(k);
            // Both the token mapping and each connection's room are cleared, so a later hello with
            // the same token does not try to reseat into a removed code.
            foreach (var c in _conns.Values.Where(c => c.Room == code)) { c.Room = null; Send(c.Id, new Msg("closed") { Text = "The room was closed." }); }
        }
        Log?.Invoke($"closed {string.Join(", ", dead)}; {_rooms.Count} rooms, {_conns.Count} connections");
    }

    private sealed class Conn
    {
        public int Id;
        public bool Hello;
        public string Token = "";
        public string Name = "Pilot";
        public string? Room;
        public double BudgetAt, FailAt;
        public int Budget, Fails;
    }
}
