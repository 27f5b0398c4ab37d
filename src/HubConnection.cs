using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;

namespace Catalog.Dashboard;

/// <summary>
/// The module's one connection to the dashboard hub, over a WebSocket at
/// <c>ws://127.0.0.1:{dashboardPort}/hub</c>. A background loop connects, introduces the module
/// with a <c>hello</c> frame, then reads JSON text frames until the socket closes, and connects
/// again after a short pause until disposed. Request frames go to the inbound handler; response
/// frames complete the pending wait with the same <c>requestId</c>.
/// </summary>
public sealed class HubConnection : IAsyncDisposable
{
    private static readonly TimeSpan ResponseTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(1);

    private readonly int _dashboardPort;
    private readonly string _localServiceId;
    private readonly string _requestType;
    private readonly string _responseType;
    private readonly bool _supportsIntentRequests;
    private readonly CatalogLogger _log;
    private readonly Func<string, string, bool, Exception> _exceptionFactory;
    private readonly Func<JsonElement, CancellationToken, Task>? _inboundHandler;
    private readonly TimeProvider _time;
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> _pending =
        new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _loop;
    private volatile ClientWebSocket? _socket;

    public event Action? Connected;
    public event Action? Disconnected;

    public HubConnection(
        int dashboardPort,
        string localServiceId,
        string requestType,
        string responseType,
        bool supportsIntentRequests,
        CatalogLogger log,
        Func<string, string, bool, Exception> exceptionFactory,
        Func<JsonElement, CancellationToken, Task>? inboundHandler,
        TimeProvider? time,
        bool disableLoop)
    {
        _dashboardPort = dashboardPort;
        _localServiceId = localServiceId;
        _requestType = requestType;
        _responseType = responseType;
        _supportsIntentRequests = supportsIntentRequests;
        _log = log;
        _exceptionFactory = exceptionFactory;
        _inboundHandler = inboundHandler;
        _time = time ?? TimeProvider.System;
        _loop = disableLoop ? Task.CompletedTask : Task.Run(RunLoopAsync);
    }

    /// <summary>True while the socket is open and the hello frame has been sent.</summary>
    public bool IsConnected => _socket is not null;

    /// <summary>A fresh unique request id and the current UTC time in the round-trip "o" format.</summary>
    public (string requestId, string requestedAt) NewRequestEnvelope()
        => (Guid.NewGuid().ToString("N"), _time.GetUtcNow().ToString("o"));

    /// <summary>
    /// Sends <paramref name="envelope"/> and returns the response frame with the same
    /// <paramref name="requestId"/>. Not connected: "unavailable" (nothing was sent); no response
    /// within 30 s: "timeout".
    /// </summary>
    public async Task<JsonElement> SendAndAwaitAsync(
        string requestId, string peer, Dictionary<string, object?> envelope, CancellationToken ct)
    {
        var socket = _socket
            ?? throw _exceptionFactory("unavailable", $"dashboard hub not connected; request to '{peer}' was not sent", true);
        var response = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[requestId] = response;
        try
        {
            await SendFrameAsync(socket, envelope, ct);
            return await response.Task.WaitAsync(ResponseTimeout, _time, ct);
        }
        catch (TimeoutException)
        {
            throw _exceptionFactory("timeout", $"no response from '{peer}' within {ResponseTimeout.TotalSeconds:F0}s", false);
        }
        finally
        {
            _pending.TryRemove(requestId, out _);
        }
    }

    /// <summary>Sends one frame without waiting for an answer.</summary>
    public Task SendRawAsync(Dictionary<string, object?> envelope, CancellationToken ct)
    {
        var socket = _socket
            ?? throw _exceptionFactory("unavailable", "dashboard hub not connected; frame was not sent", true);
        return SendFrameAsync(socket, envelope, ct);
    }

    private async Task SendFrameAsync(WebSocket socket, Dictionary<string, object?> envelope, CancellationToken ct)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(envelope);
        // A WebSocket allows one send at a time.
        await _sendGate.WaitAsync(ct);
        try
        {
            await socket.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true, ct);
        }
        finally
        {
            _sendGate.Release();
        }
    }

    private async Task RunLoopAsync()
    {
        var ct = _stop.Token;
        while (!ct.IsCancellationRequested)
        {
            using (var socket = new ClientWebSocket())
            {
                try
                {
                    await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{_dashboardPort}/hub"), ct);
                    await SendFrameAsync(socket, new Dictionary<string, object?>
                    {
                        ["type"] = "hello",
                        ["serviceId"] = _localServiceId,
                        ["requestType"] = _requestType,
                        ["responseType"] = _responseType,
                        ["supportsIntentRequests"] = _supportsIntentRequests
                    }, ct);
                    _socket = socket;
                    _log.Info($"Dashboard hub: '{_localServiceId}' connected on port {_dashboardPort}");
                    Connected?.Invoke();
                    await ReadFramesAsync(socket, ct);
                }
                catch (Exception ex)
                {
                    if (!ct.IsCancellationRequested)
                        _log.Warn($"Dashboard hub: connection on port {_dashboardPort} failed: {ex.Message}");
                }
                if (_socket is not null)
                {
                    _socket = null;
                    _log.Info($"Dashboard hub: '{_localServiceId}' disconnected");
                    Disconnected?.Invoke();
                }
                FailPendingWaits();
            }
            try { await Task.Delay(ReconnectDelay, _time, ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    private async Task ReadFramesAsync(WebSocket socket, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var part = await socket.ReceiveAsync(buffer, ct);
            if (part.MessageType == WebSocketMessageType.Close) return;
            message.Write(buffer, 0, part.Count);
            if (!part.EndOfMessage) continue;
            if (part.MessageType == WebSocketMessageType.Text) Dispatch(message.ToArray());
            message.SetLength(0);
        }
    }

    private void Dispatch(byte[] bytes)
    {
        JsonElement frame;
        try
        {
            using var doc = JsonDocument.Parse(bytes);
            // The element is handed on past this frame, so it must not share the document's buffer.
            frame = doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            _log.Warn("Dashboard hub: ignored a frame that is not JSON");
            return;
        }
        if (frame.ValueKind != JsonValueKind.Object) return;
        var type = TryGetString(frame, "type");
        if (type == _requestType && _inboundHandler is not null)
        {
            // Each request runs on a task of its own, so the loop keeps reading the responses
            // that a handler may itself be waiting for.
            _ = Task.Run(() => RunInboundAsync(_inboundHandler, frame));
        }
        else if (type == _responseType &&
                 TryGetString(frame, "requestId") is { } requestId &&
                 _pending.TryRemove(requestId, out var waiter))
        {
            waiter.TrySetResult(frame);
        }
    }

    private async Task RunInboundAsync(Func<JsonElement, CancellationToken, Task> handler, JsonElement frame)
    {
        try
        {
            await handler(frame, _stop.Token);
        }
        catch (Exception ex)
        {
            _log.Warn($"Dashboard hub: inbound {_requestType} handler failed: {ex.Message}");
        }
    }

    private void FailPendingWaits()
    {
        foreach (var requestId in _pending.Keys)
        {
            if (_pending.TryRemove(requestId, out var waiter))
                waiter.TrySetException(_exceptionFactory(
                    "unavailable", $"dashboard hub connection lost before the response to request '{requestId}'", false));
        }
    }

    private static string? TryGetString(JsonElement obj, string field)
        => obj.TryGetProperty(field, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    public async ValueTask DisposeAsync()
    {
        if (_socket is { } socket)
        {
            await _sendGate.WaitAsync();
            try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "disposed", CancellationToken.None); }
            // The loop may have dropped and disposed this socket in the meantime.
            catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException) { }
            finally { _sendGate.Release(); }
        }
        _stop.Cancel();
        await _loop;
        _stop.Dispose();
    }
}
