/*
 * Keeps at most one remote-control socket per instance. ConnectAsync drops any earlier socket,
 * opens a new one and reads the TV's messages until the TV accepts or refuses the channel; only
 * then are the socket and Ip stored. SendKeyAsync writes one key message on the open socket, and
 * Disconnect disposes it and clears Ip. The static helpers build the URI and the key message and
 * read events without needing a socket.
 */
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorvoTor.Services;

namespace TorvoTor.Remote;

/// <summary>The TV's remote-control WebSocket (<c>ws://IP:8001/api/v2/channels/samsung.remote.control</c>):
/// connected once the TV sends <c>ms.channel.connect</c>, then one <c>ms.remote.control</c> message per key.</summary>
public sealed class SamsungRemoteClient
{
    private ClientWebSocket? _socket;

    public string Ip { get; private set; } = string.Empty;

    public bool IsConnected => _socket?.State == WebSocketState.Open;

    /// <summary>
    /// The client name goes into the query as Base64 of its UTF-8 bytes, so "ab" becomes "YWI=".
    /// </summary>
    public static Uri ChannelUri(string ip, string name) =>
        new($"ws://{ip}:{TvApi.Port}/api/v2/channels/samsung.remote.control?name={Convert.ToBase64String(Encoding.UTF8.GetBytes(name))}");

    public static string KeyMessage(string key) => JsonSerializer.Serialize(new
    {
        method = "ms.remote.control",
        @params = new { Cmd = "Click", DataOfCmd = key, Option = "false", TypeOfRemote = "SendRemoteKey" }
    });

    /// <summary>The <c>event</c> of a message the TV sent, or null when it has none.</summary>
    public static string? EventOf(string message)
    {
        try { return (string?)JsonNode.Parse(message)?["event"]; }
        catch (JsonException) { return null; }
    }

    /// <summary>Connects to the TV and waits (at most <paramref name="timeout"/>) for it to accept the channel.</summary>
    public async Task<bool> ConnectAsync(string ip, string name, TimeSpan timeout)
    {
        // Dropping the old socket first means a failed attempt leaves the client disconnected,
        // with Ip empty.
        Disconnect();
        var socket = new ClientWebSocket();
        // One token covers both the handshake and every receive, so the timeout bounds the whole
        // wait for acceptance.
        using var cts = new CancellationTokenSource(timeout);
        try
        {
            await socket.ConnectAsync(ChannelUri(ip, name), cts.Token);
            var buffer = new byte[8192];
            while (true)
            {
                var text = new StringBuilder();
                WebSocketReceiveResult r;
                // A message can span several frames; its chunks are appended until EndOfMessage.
                do
                {
                    r = await socket.ReceiveAsync(buffer, cts.Token);
                    if (r.MessageType == WebSocketMessageType.Close) throw new WebSocketException("closed by the TV");
                    text.Append(Encoding.UTF8.GetString(buffer, 0, r.Count));
                } while (!r.EndOfMessage);
                var ev = EventOf(text.ToString());
                if (ev == "ms.channel.connect") break;
                // Any other event is ignored, and the next message is read.
                if (ev is "ms.channel.unauthorized" or "ms.channel.timeOut") throw new WebSocketException(ev);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or HttpRequestException)
        {
            Trace.TraceWarning($"[Remote] {ip}: {ex.Message}");
            socket.Dispose();
            return false;
        }
        // The socket is stored only after acceptance, so IsConnected is never true for a socket
        // still waiting.
        _socket = socket;
        Ip = ip;
        Trace.WriteLine($"[Remote] connected to {ip}");
        return true;
    }

    /// <summary>Sends one key; false when the channel is gone.</summary>
    public async Task<bool> SendKeyAsync(string key)
    {
        if (_socket is not { State: WebSocketState.Open } socket) return false;
        try
        {
            // No cancellation token is passed, so a send is not bounded by a timeout.
            await socket.SendAsync(Encoding.UTF8.GetBytes(KeyMessage(key)), WebSocketMessageType.Text, true, default);
            return true;
        }
        catch (WebSocketException ex)
        {
            Trace.TraceWarning($"[Remote] {key}: {ex.Message}");
            return false;
        }
    }

    public void Disconnect()
    {
        _socket?.Dispose();
        _socket = null;
        Ip = string.Empty;
    }
}
