/*
 * Opens a WebSocket to one DevTools target, after which a background receive loop reads whole
 * messages and routes them: a message with a numeric id completes the pending command with that
 * id, and any other message with a method raises EventReceived. SendAsync gives each command a
 * rising id and registers its waiter before sending, and sends pass through a one-slot gate
 * because a ClientWebSocket takes one send at a time. ConnectAsync must run before SendAsync. When
 * the loop ends, every pending command fails, and Closed is raised unless DisposeAsync began the
 * close.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;

namespace TorvoTor.Diagnostics;

/// <summary>A Chrome DevTools protocol session with one target: commands are
/// <c>{"id","method","params"}</c> messages answered by id, everything else is an event.</summary>
public sealed class DevToolsClient : IAsyncDisposable
{
    internal static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private readonly ClientWebSocket _ws = new();
    /// <summary>
    /// Commands waiting for an answer, keyed by id. Dispatch removes an entry when its answer
    /// comes; SendAsync's finally removes it after a timeout or a failure.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _pending = new();
    private readonly SemaphoreSlim _sendGate = new(1);
    private readonly CancellationTokenSource _stop = new();
    private int _nextId;
    /// <summary>
    /// Set by DisposeAsync so that the end of the receive loop is not reported as Closed.
    /// </summary>
    private bool _closing;
    private Task _receive = Task.CompletedTask;

    /// <summary>An event (method, params), raised on the receiving thread.</summary>
    public event Action<string, JsonElement>? EventReceived;

    /// <summary>The target went away (not raised by <see cref="DisposeAsync"/>).</summary>
    public event Action? Closed;

    /// <summary>The targets the TV lists at http://IP:PORT/json.</summary>
    public static async Task<IReadOnlyList<DevToolsTarget>> ListTargetsAsync(string ip, int port)
    {
        var list = await Http.GetFromJsonAsync<JsonElement>($"http://{ip}:{port}/json");
        // Targets without a webSocketDebuggerUrl are dropped, since ConnectAsync needs that URL.
        return list.EnumerateArray().Select(t => new DevToolsTarget(Text(t, "id"), Text(t, "title"), Text(t, "type"),
            Text(t, "url"), Text(t, "webSocketDebuggerUrl"))).Where(t => t.WebSocketDebuggerUrl.Length > 0).ToList();
    }

    public async Task ConnectAsync(string webSocketUrl)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await _ws.ConnectAsync(new Uri(webSocketUrl), timeout.Token);
        // The loop starts only once the socket is open, and DisposeAsync waits on this task.
        _receive = ReceiveAsync();
    }

    /// <summary>Sends a command and returns its result; a protocol error is thrown.</summary>
    public async Task<JsonElement> SendAsync(string method, object? parameters = null)
    {
        var id = Interlocked.Increment(ref _nextId);
        // Continuations run asynchronously so the caller's code never runs on the receive loop's
        // thread and cannot hold up reading.
        var reply = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the send so that an early reply still finds its waiter in Dispatch.
        _pending[id] = reply;
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new { id, method, @params = parameters ?? new { } });
        try
        {
            await _sendGate.WaitAsync();
            try { await _ws.SendAsync(bytes, WebSocketMessageType.Text, true, _stop.Token); }
            finally { _sendGate.Release(); }
            // After 15 s this throws a TimeoutException, and the finally then drops the id, so
            // Dispatch ignores a late reply.
            return await reply.Task.WaitAsync(TimeSpan.FromSeconds(15));
        }
        finally { _pending.TryRemove(id, out _); }
    }

    private async Task ReceiveAsync()
    {
        var buffer = new byte[16384];
        var message = new MemoryStream();
        try
        {
            while (_ws.State == WebSocketState.Open)
            {
                var part = await _ws.ReceiveAsync(buffer, _stop.Token);
                if (part.MessageType == WebSocketMessageType.Close) break;
                // A message can arrive in several frames, which are gathered until EndOfMessage
                // before parsing; for example, a 40000-byte message takes three reads of this
                // 16384-byte buffer.
                message.Write(buffer, 0, part.Count);
                if (!part.EndOfMessage) continue;
                Dispatch(JsonDocument.Parse(message.ToArray()).RootElement);
                message.SetLength(0);
            }
        }
        catch (Exception) { }
        // Any exception, cancellation by _stop included, ends the loop quietly; waiters then fail
        // at once instead of sitting out their timeout.
        foreach (var reply in _pending.Values) reply.TrySetException(new WebSocketException("DevTools connection closed"));
        if (!_closing) Closed?.Invoke();
    }

    private void Dispatch(JsonElement m)
    {
        if (m.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.Number)
        {
            // An id with no waiter, for example one that already timed out, is ignored.
            if (!_pending.TryRemove(id.GetInt32(), out var reply)) return;
            if (m.TryGetProperty("error", out var error))
                reply.TrySetException(new InvalidOperationException(Text(error, "message")));
            else
                reply.TrySetResult(m.TryGetProperty("result", out var result) ? result : default);
        }
        else if (m.TryGetProperty("method", out var method))
            EventReceived?.Invoke(method.GetString() ?? string.Empty,
                m.TryGetProperty("params", out var p) ? p : default);
    }

    /// <summary>A string property, or "" when it is missing.</summary>
    public static string Text(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
            ? v.ValueKind == JsonValueKind.String ? v.GetString() ?? string.Empty : v.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined ? string.Empty : v.GetRawText()
            : string.Empty;

    public async ValueTask DisposeAsync()
    {
        _closing = true;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            if (_ws.State == WebSocketState.Open)
                await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token);
            await _receive.WaitAsync(TimeSpan.FromSeconds(2));
        }
        catch (Exception) { }
        // Cancelled only after the close attempt, so a receive still running after the 2 s wait is
        // stopped here.
        _stop.Cancel();
        _ws.Dispose();
    }
}
