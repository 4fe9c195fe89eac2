using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace TorvoTor.Services;

/// <summary>What the TV says of itself on <c>GET http://IP:8001/api/v2/</c>.</summary>
public sealed record TvInfo(string Name, string ModelName, string Model, string Os, string Resolution, string Firmware,
    bool DeveloperMode, string DeveloperIp, string Duid, string WifiMac, string NetworkType, string Ip, string ApiVersion);

/// <summary>The TV's REST interface on port 8001 and the small network checks around it.</summary>
public static class TvApi
{
    public const int Port = 8001;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(3) };

    /// <summary>The TV's own description, or null when it does not answer.</summary>
    public static async Task<TvInfo?> GetInfoAsync(string ip)
    {
        try
        {
            return Parse(await Http.GetStringAsync($"http://{ip}:{Port}/api/v2/"));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>Reads the answer of <c>/api/v2/</c>; null when it is not a TV's description.</summary>
    public static TvInfo? Parse(string json)
    {
        if (JsonNode.Parse(json) is not JsonObject root || root["device"] is not JsonObject d) return null;
        string S(string key) => d[key]?.ToString() ?? string.Empty;
        return new TvInfo(S("name") is { Length: > 0 } name ? name : root["name"]?.ToString() ?? string.Empty,
            S("modelName"), S("model"), S("OS"), S("resolution"), S("firmwareVersion"),
            S("developerMode") is "1" or "true", S("developerIP"), S("duid"), S("wifiMac"), S("networkType"), S("ip"),
            root["version"]?.ToString() ?? string.Empty);
    }

    /// <summary>Whether a TCP connection to the port is accepted within the timeout.</summary>
    public static async Task<bool> IsPortOpenAsync(string ip, int port, int timeoutMs = 600)
    {
        using var client = new TcpClient();
        using var cts = new CancellationTokenSource(timeoutMs);
        try
        {
            await client.ConnectAsync(IPAddress.Parse(ip), port, cts.Token);
            return true;
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>This machine's address on the route toward the TV (what the TV's developer IP must name).</summary>
    public static string LocalAddressToward(string ip)
    {
        try
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Connect(IPAddress.Parse(ip), 9);
            return ((IPEndPoint)socket.LocalEndPoint!).Address.ToString();
        }
        catch (Exception ex) when (ex is SocketException or FormatException)
        {
            return string.Empty;
        }
    }
}
