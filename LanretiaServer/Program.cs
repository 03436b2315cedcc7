/*
 * Hosts Core's RoomServer behind an ASP.NET Core WebSocket endpoint. Each connection gets an
 * unbounded outbox channel: the RoomServer's send callback only queues bytes there, and a
 * per-connection task writes them to the socket, so no network wait happens inside the lock.
 * Incoming frames are joined into whole messages before OnMessage, and a background loop calls
 * Update about every 10 ms. Cancelling _stop ends the ticker and every receive and send loop.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Threading.Channels;
using Lanretia.Core.Net;

namespace Lanretia.Server;

/// <summary>
/// The native authoritative server: Core's RoomServer on a WebSocket endpoint. Every connection
/// gets an int id; its binary messages go to the RoomServer and what the RoomServer sends goes back
/// out on it. The RoomServer and its sessions are not thread-safe, so every call takes one lock.
/// Listens on http://127.0.0.1:24680, path /ws, unless --urls names another address.
/// </summary>
public sealed class RoomService : IAsyncDisposable
{
    public const string DefaultUrl = "http://127.0.0.1:24680";

    private readonly object _gate = new();
    private readonly RoomServer _rooms;
    /// <summary>
    /// Concurrent because Serve adds and removes entries outside the lock while the send callback
    /// reads them inside it.
    /// </summary>
    private readonly ConcurrentDictionary<int, Channel<byte[]>> _outboxes = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly WebApplication _app;
    private Task _ticker = Task.CompletedTask;
    /// <summary>
    /// Advanced with Interlocked, so the first connection gets id 1 and ids are never reused.
    /// </summary>
    private int _lastId;

    /// <summary>The address clients connect to, eg ws://127.0.0.1:24680/ws.</summary>
    public string WebSocketUrl => _app.Urls.First().Replace("http://", "ws://").Replace("https://", "wss://") + "/ws";

    private RoomService(string[] args)
    {
        // Data for an id with no outbox, such as one already disconnected, is dropped.
        _rooms = new RoomServer((id, data) => { if (_outboxes.TryGetValue(id, out var o)) o.Writer.TryWrite(data); })
        {
            Log = line => Console.WriteLine("[rooms] " + line),
        };
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls(builder.Configuration["urls"] ?? DefaultUrl);
        _app = builder.Build();
        _app.UseWebSockets();
        _app.Map("/ws", Serve);
    }

    public static async Task<RoomService> StartAsync(params string[] args)
    {
        var service = new RoomService(args);
        await service._app.StartAsync();
        // RoomServer.Update runs the rooms' clocks; 100 times a second is plenty for 24 frames.
        service._ticker = Task.Run(async () =>
        {
            while (!service._stop.IsCancellationRequested)
            {
                // Passes the milliseconds of a monotonic clock started with the service.
                lock (service._gate) service._rooms.Update(service._clock.Elapsed.TotalMilliseconds);
                // Cancelling ends the delay early; the loop then sees the request and exits.
                try { await Task.Delay(10, service._stop.Token); } catch (OperationCanceledException) { }
            }
        });
        return service;
    }

    private async Task Serve(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
        using var ws = await context.WebSockets.AcceptWebSocketAsync();
        int id = Interlocked.Increment(ref _lastId);
        var outbox = Channel.CreateUnbounded<byte[]>();
        // Registered before OnConnect, so anything RoomServer sends in answer to the connect is
        // queued rather than dropped.
        _outboxes[id] = outbox;
        lock (_gate) _rooms.OnConnect(id);
        // The only writer on this socket, since a WebSocket takes one send at a time.
        var sending = Task.Run(async () =>
        {
            await foreach (var data in outbox.Reader.ReadAllAsync(_stop.Token))
                await ws.SendAsync(data, WebSocketMessageType.Binary, true, _stop.Token);
        });
        try
        {
            // Reads 64 KiB at a time; a longer message is collected across reads until
            // EndOfMessage.
            var buffer = new byte[1 << 16];
            var message = new MemoryStream();
            while (true)
            {
                var r = await ws.ReceiveAsync(buffer, _stop.Token);
                if (r.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, r.Count);
                if (!r.EndOfMessage) continue;
                // ToArray copies the bytes, so the stream can be reset for the next message.
                lock (_gate) _rooms.OnMessage(id, message.ToArray());
                message.SetLength(0);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or IOException) { }
        finally
        {
            // The order matters: RoomServer forgets the id, later sends to it are dropped,
            // completing the writer lets the send loop drain what is queued and finish, and only
            // then is the client's close answered.
            lock (_gate) _rooms.OnDisconnect(id);
            _outboxes.TryRemove(id, out _);
            outbox.Writer.TryComplete();
            try { await sending; } catch (Exception e) when (e is WebSocketException or OperationCanceledException or IOException) { }
            if (ws.State == WebSocketState.CloseReceived)
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        // The ticker is awaited first so no Update runs while the app is being disposed.
        await _ticker;
        await _app.DisposeAsync();
    }
}

public static class Program
{
    public static async Task Main(string[] args)
    {
        // The await using runs DisposeAsync once the host shuts down.
        await using var service = await RoomService.StartAsync(args);
        Console.WriteLine("STARFRAY server listening on " + service.WebSocketUrl);
        await service.WaitForShutdownAsync();
    }
}
