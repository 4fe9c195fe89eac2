using System.Net.NetworkInformation;
using System.Net.Sockets;
using TorvoTor.Models;

namespace TorvoTor.Services;

/// <summary>Finds TVs: probes port 8001 on every host of a /24 at once, then asks each answer who it is.</summary>
public static class NetworkScanner
{
    /// <summary>The /24 prefixes to scan: the setting (e.g. "127.0.0"), or when it is empty each local IPv4 interface's.</summary>
    public static IReadOnlyList<string> Subnets(string setting)
    {
        if (!string.IsNullOrWhiteSpace(setting))
            return new[] { string.Join('.', setting.Trim().TrimEnd('.').Split('.').Take(3)) };
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(a => string.Join('.', a.Address.ToString().Split('.').Take(3)))
            .Distinct().ToList();
    }

    /// <summary>Hosts 1..254 of a /24.</summary>
    public static IEnumerable<string> Hosts(string subnet) => Enumerable.Range(1, 254).Select(i => $"{subnet}.{i}");

    public static async Task<IReadOnlyList<NetworkDevice>> ScanAsync(string setting)
    {
        var found = await Task.WhenAll(Subnets(setting).SelectMany(Hosts).Select(ProbeAsync));
        return found.OfType<NetworkDevice>().ToList();
    }

    private static async Task<NetworkDevice?> ProbeAsync(string ip)
    {
        if (!await TvApi.IsPortOpenAsync(ip, TvApi.Port)) return null;
        var info = await TvApi.GetInfoAsync(ip);
        return new NetworkDevice(ip, info?.Name, info?.ModelName, await TvApi.IsPortOpenAsync(ip, SdbClient.Port));
    }
}
