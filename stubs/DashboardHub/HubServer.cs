// Stand-in for the dashboard's hub, which is another program (see the README); not the real hub.
using System.Net;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DashboardHub;

/// <summary>
/// Stand-in for the dashboard's hub, which is another program. Each WebSocket connection on
/// <c>/hub</c> introduces itself with a <c>hello</c> frame; every later frame with a <c>to</c> is
/// stamped with the sender's <c>_senderServiceId</c> and <c>_senderConnectionId</c> and forwarded
/// to the newest open connection of that service id, or answered <c>peer-not-connected</c>.
/// </summary>
public sealed class HubServer : IAsyncDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Action<string> _log;
    // Newest last; a closed connection is removed.
    private readonly List<Connection> _connections = new();
    private readonly Task _acceptLoop;
    // Set before the listener stops: a pending accept may fail before IsListening turns false.
    private volatile bool _stopping;

    private sealed record Connection(string Id, WebSocket Socket, string ServiceId, string ResponseType)
    {
        public SemaphoreSlim SendGate { get; } = new(1, 1);
    }

    private HubServer(int port, Action<string> log)
    {
        _log = log;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/hub/");
        _listener.Start();
        _acceptLoop = AcceptLoopAsync();
    }

    /// <summary>Listens on 127.0.0.1:<paramref name="port"/> until disposed.</summary>
    public static HubServer Start(int port, Action<string>? log = null) => new(port, log ?? (_ => { }));

    private async Task AcceptLoopAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (_stopping) { return; }
            if (!context.Request.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                context.Response.Close();
                continue;
            }
            _ = Task.Run(() => ServeAsync(context));
        }
    }

    private async Task ServeAsync(HttpListenerContext context)
    {
        var socket = (await context.AcceptWebSocketAsync(subProtocol: null)).WebSocket;
        Connection? connection = null;
        try
        {
            while (await ReceiveAsync(socket) is { } frame)
            {
                if (connection is null)
                {
                    connection = new Connection(Guid.NewGuid().ToString(), socket,
                        Text(frame, "serviceId") ?? "", Text(frame, "responseType") ?? "");
                    lock (_connections) _connections.Add(connection);
                    _log($"connected: '{connection.ServiceId}' as {connection.Id}");
                }
                else if (Text(frame, "to") is { } to)
                {
                    await ForwardAsync(connection, to, frame);
                }
            }
        }
        catch (Exception ex)
        {
            _log($"connection {connection?.Id} failed: {ex.Message}");
        }
        finally
        {
            if (connection is not null)
            {
                lock (_connections) _connections.Remove(connection);
                _log($"closed: '{connection.ServiceId}' {connection.Id}");
            }
            socket.Dispose();
        }
    }

    private async Task ForwardAsync(Connection sender, string to, JsonObject frame)
    {
        // The stamps are the hub's own; whatever the sender wrote there is overwritten.
        frame["_senderServiceId"] = sender.ServiceId;
        frame["_senderConnectionId"] = sender.Id;
        Connection? target;
        lock (_connections)
            target = _connections.LastOrDefault(c => c.ServiceId == to && c.Socket.State == WebSocketState.Open);
        var requestId = Text(frame, "requestId");
        if (target is null)
        {
            _log($"'{sender.ServiceId}' -> '{to}': {Text(frame, "type")} {requestId}: peer-not-connected");
            await SendAsync(sender, new JsonObject
            {
                ["type"] = sender.ResponseType,
                ["requestId"] = requestId,
                ["status"] = "unavailable",
                ["reason"] = "peer-not-connected"
            });
            return;
        }
        _log($"'{sender.ServiceId}' -> '{to}': {Text(frame, "type")} {requestId} {Text(frame, "mode") ?? Text(frame, "status")}");
        try
        {
            await SendAsync(target, frame);
        }
        catch (WebSocketException ex)
        {
            // The target went away mid-send; its own loop forgets it.
            _log($"forward to {target.Id} failed: {ex.Message}");
        }
    }

    private static async Task SendAsync(Connection connection, JsonObject frame)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(frame);
        await connection.SendGate.WaitAsync();
        try
        {
            await connection.Socket.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true, CancellationToken.None);
        }
        finally
        {
            connection.SendGate.Release();
        }
    }

    /// <summary>The next JSON object frame, or null once the socket closes. Other frames are skipped.</summary>
    private static async Task<JsonObject?> ReceiveAsync(WebSocket socket)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var part = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (part.MessageType == WebSocketMessageType.Close)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                return null;
            }
            message.Write(buffer, 0, part.Count);
            if (!part.EndOfMessage) continue;
            if (part.MessageType == WebSocketMessageType.Text &&
                JsonNode.Parse(message.ToArray()) is JsonObject frame)
                return frame;
            message.SetLength(0);
        }
    }

    private static string? Text(JsonObject frame, string field)
        => frame[field] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    public async ValueTask DisposeAsync()
    {
        _stopping = true;
        _listener.Stop();
        Connection[] open;
        lock (_connections) open = _connections.ToArray();
        foreach (var connection in open) connection.Socket.Abort();
        await _acceptLoop;
        _listener.Close();
    }
}
