/*
 * Drives a RoomServer with encoded messages per connection number and checks the replies captured
 * by _wire and the lines it logs. A client must send hello before anything else is served, and
 * create seats the sender as host of a new room. Join checks the code, password, seat count, match
 * state and an attempt limit. Leave, disconnect and reconnect by token move players between the
 * room browser and rooms.
 */
using Lanretia.Core.Net;
using Xunit;

namespace Lanretia.Tests.Core;

public class RoomServerTests
{
    private readonly Wire _wire = new();
    private readonly RoomServer _server;
    private readonly List<string> _log = [];

    /// <summary>
    /// Everything the server sends goes through _wire, which the tests read per connection, and Log
    /// lines collect in _log.
    /// </summary>
    public RoomServerTests() => _server = new RoomServer(_wire.Send) { Log = _log.Add };

    private void Say(int conn, Msg m) => _server.OnMessage(conn, m.Encode());

    private void Connect(int conn, string name, string? token = null)
    {
        _server.OnConnect(conn);
        Say(conn, new Msg("hello") { Name = name, Token = token });
    }

    /// <summary>
    /// V carries the seat count, and the code is read from the room _wire last reported to that
    /// connection.
    /// </summary>
    private string Create(int conn, bool listed = true, string? password = null, int players = 4)
    {
        Say(conn, new Msg("create") { Public = listed, Password = password, V = players });
        return _wire.Room(conn).Code;
    }

    [Fact]
    public void Hello_keeps_a_clients_token_or_mints_one_and_nothing_is_served_before_it()
    {
        _server.OnConnect(1);
        // A list request before hello gets no reply at all.
        Say(1, new Msg("list"));
        Assert.Empty(_wire.Of(1));
        Say(1, new Msg("hello") { Name = "Ann", Token = "short" });
        // A five-character token is replaced by a minted one of 32 hex digits, while the
        // 20-character token below is kept.
        Assert.Matches("^[0-9a-f]{32}$", _wire.Last(1, "welcome")!.Token);
        Connect(2, "Bob", "bob-token-0123456789");
        Assert.Equal("bob-token-0123456789", _wire.Last(2, "welcome")!.Token);
        Say(2, new Msg("hello") { Name = "Bobby", Token = "another-token-0123456789" });
        // A second hello on the same connection produces no second welcome.
        Assert.Single(_wire.Of(2), m => m.T == "welcome");
    }

    [Fact]
    public void Create_seats_the_creator_as_host_so_room_messages_reach_the_room()
    {
        Connect(1, "Ann");
        string code = Create(1);
        Assert.Matches("^[A-HJ-NP-Z]{4}$", code);
        var room = _wire.Room(1);
        Assert.Equal(_wire.Of(1).Last(m => m.T == "welcome").Id, room.HostId);
        Assert.Equal("Ann's room", room.Name);
        Say(1, new Msg("list"));
        Assert.Null(_wire.Last(1, "rooms"));           // in a room, so no browser list
        Say(1, new Msg("chat") { Text = "hello" });
        Assert.Contains("Ann: hello", _wire.Chat(1));
        Assert.Contains(_log, l => l.StartsWith($"room {code} created by Ann (public)"));
    }

    [Fact]
    public void The_room_list_shows_listed_rooms_only()
    {
        Connect(1, "Ann");
        string open = Create(1);
        Connect(2, "Bob");
        Create(2, listed: false);
        Connect(3, "Cy");
        string locked = Create(3, password: "pw");
        Connect(4, "Dee");
        Say(4, new Msg("list"));
        var rooms = _wire.Last(4, "rooms")!.Rooms!;
        Assert.Equal(new[] { open, locked }.Order(), rooms.Select(r => r.Code).Order());
        Assert.Equal((false, true), (rooms.Single(r => r.Code == open).Locked, rooms.Single(r => r.Code == locked).Locked));
        // The first listed room is Ann's, with one player in its four seats.
        Assert.Equal(("Ann", 1, 4), (rooms[0].Host, rooms[0].Players, rooms[0].MaxPlayers));
    }

    [Fact]
    public void Join_takes_the_code_and_password_and_says_why_it_refuses()
    {
        Connect(1, "Ann");
        string code = Create(1, password: "pw", players: 2);
        Connect(2, "Bob");
        // Returns the error of the last message sent to connection 2, or "seated" when that
        // message carries none.
        string Refusal(Msg m) { Say(2, m); return _wire.Of(2).Last().Error ?? "seated"; }
        // The lower-case code is reported in capitals, and the lower-case code with the right
        // password seats Bob below.
        Assert.Equal("No room with code ZZZZ.", Refusal(new Msg("join") { Code = "zzzz" }));
        Assert.Equal("That room needs a password.", Refusal(new Msg("join") { Code = code }));
        Assert.Equal("Wrong password.", Refusal(new Msg("join") { Code = code, Password = "nope" }));
        Say(2, new Msg("join") { Code = code.ToLowerInvariant(), Password = "pw" });
        Assert.Equal(2, _wire.Room(1).Slots.Length);

        Connect(3, "Cy");
        Say(3, new Msg("join") { Code = code, Password = "pw" });
        Assert.Equal("That room is full.", _wire.Last(3, "error")!.Error);
        // Bob's leave frees a seat, so the refusal after start comes from the running match, not
        // the seat count.
        Say(2, new Msg("leave"));
        Assert.NotNull(_wire.Last(2, "left"));
        Say(1, new Msg("start"));
        Say(3, new Msg("join") { Code = code, Password = "pw" });
        Assert.Equal("That match is already in progress.", _wire.Last(3, "error")!.Error);

        // Ten more failed joins with an unknown code reach the limit, so even the right code and
        // password are then refused.
        for (int i = 0; i < 10; i++) Say(3, new Msg("join") { Code = "QQQQ" });
        Say(3, new Msg("join") { Code = code, Password = "pw" });
        Assert.Equal("Too many attempts. Wait a minute and try again.", _wire.Last(3, "error")!.Error);
    }

    [Fact]
    public void Leaving_returns_to_the_browser_and_an_empty_room_closes_on_update()
    {
        Connect(1, "Ann");
        string code = Create(1);
        Say(1, new Msg("leave"));
        Assert.NotNull(_wire.Last(1, "left"));
        Say(1, new Msg("list"));
        Assert.Empty(_wire.Last(1, "rooms")!.Rooms!);
        // The empty room still counts until the next Update closes it.
        Assert.Equal(1, _server.RoomCount);
        _server.Update(100);
        Assert.Equal(0, _server.RoomCount);
        Assert.Contains(_log, l => l.StartsWith($"closed {code}"));
    }

    [Fact]
    public void A_reconnect_with_the_same_token_is_put_back_in_its_running_match()
    {
        Connect(1, "Ann", "ann-token-0123456789");
        Create(1);
        Say(1, new Msg("start"));
        // Runs the started match for two seconds in 40 ms updates, so the snapshot sent on
        // reconnect is past frame 0.
        for (double t = 0; t < 2000; t += 40) _server.Update(t);
        _server.OnDisconnect(1);
        _server.Update(2100);
        // A new connection with the same token is seated as player 0 again and is sent a start
        // message and a snapshot.
        Connect(2, "Ann", "ann-token-0123456789");
        Assert.Equal(0, _wire.Last(2, "start")!.You);
        Assert.True(_wire.Last(2, "snap")!.State!.Frame > 0);
        Say(2, new Msg("chat") { Text = "back" });
        Assert.Contains("Ann: back", _wire.Chat(2));
    }
}
