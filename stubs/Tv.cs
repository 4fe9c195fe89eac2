// Stands in for a Samsung Tizen TV (a device): REST and remote keys on port 8001, SDB on 26101 while in developer mode.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace TorvoTor.Stubs;

public sealed class TvApp {
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string Version { get; init; } = "1.0.0";
    public string? Package { get; init; }
    public string? File { get; init; }
    public bool System { get; init; }
    public bool Running { get; set; }
}

public sealed class Tv : IAsyncDisposable {
    private static readonly string[][] Models = [
        ["QE55Q80B", "22_PONTUSM_QTV", "T-PTMDEUC-1400.5", "6.5"],
        ["UE43AU7100", "21_NIKEM_UHD", "T-NKM2DEUC-1800.2", "6.0"]];
    private WebApplication? rest, sdb;
    internal readonly ConcurrentDictionary<string, DevTools> debuggers = [];

    public string Address { get; }
    public string Name { get; }
    public string Duid { get; }
    public string Model => spec[0];
    internal readonly string[] spec;
    public bool DeveloperMode { get; private set; }
    public string DeveloperIp { get; private set; }
    public List<TvApp> Apps { get; } = [
        new() { Id = "org.tizen.browser", Name = "Internet", Version = "6.5.0", System = true },
        new() { Id = "com.samsung.tv.store", Name = "Apps", Version = "5.2.1", System = true },
        new() { Id = "3201907018807", Name = "YouTube", Version = "2.1.498", System = true },
        new() { Id = "3201910019365", Name = "Prime Video", Version = "3.5.2", System = true }];
    public ConcurrentQueue<string> Keys { get; } = [];
    internal string PackageDir { get; }

    internal Tv(string address, int index) {
        Address = address;
        Name = $"Stand-in TV {index + 1}";
        spec = Models[index % Models.Length];
        Duid = "uuid:" + new Guid(MD5.HashData(Encoding.UTF8.GetBytes(address)));
        DeveloperMode = index == 0;
        DeveloperIp = index == 0 ? "127.0.0.1" : "";
        PackageDir = Path.Combine(Path.GetTempPath(), $"torvotor-tv-{address}-{Environment.ProcessId}");
    }

    public TvApp? Find(string id) {
        lock (Apps) {
            return Apps.FirstOrDefault(a => a.Id == id || a.Package == id);
        }
    }

    internal async Task StartAsync() {
        var app = StandIns.NewApp($"http://{Address}:8001");
        app.MapGet("/api/v2/", () => Results.Json(Info()));
        app.MapGet("/api/v2/applications/{id}", (string id) => Find(id) is { } a
            ? Results.Json(new { id = a.Id, name = a.Name, running = a.Running, version = a.Version, visible = true })
            : Results.NotFound());
        app.MapPost("/api/v2/applications/{id}", (string id) => SetRunning(id, true));
        app.MapDelete("/api/v2/applications/{id}", (string id) => SetRunning(id, false));
        app.Map("/api/v2/channels/samsung.remote.control", RemoteAsync);
        app.MapGet("/standin/keys", () => Results.Json(Keys.ToArray()));
        app.MapPost("/standin/devmode", async (string? on, string? ip) => {
            await SetDeveloperModeAsync(on == "1", ip ?? DeveloperIp);
            return Results.Json(Info());
        });
        rest = app;
        await app.StartAsync();
        await SetDeveloperModeAsync(DeveloperMode, DeveloperIp);
    }

    // Developer mode on opens the SDB port 26101, off closes it.
    public async Task SetDeveloperModeAsync(bool on, string ip) {
        // The change takes effect at once, opening or closing port 26101 right away, whereas a
        // real TV asks for a restart before developer mode changes.
        DeveloperMode = on;
        DeveloperIp = ip;
        Console.WriteLine($"[TV {Address}] developer mode {(on ? "on" : "off")}, developer IP '{ip}'");
        if (on && sdb == null) {
            sdb = StandIns.NewApp($"http://{Address}:26101");
            Sdb.Map(sdb, this);
            await sdb.StartAsync();
        } else if (!on && sdb != null) {
            await sdb.StopAsync();
            await sdb.DisposeAsync();
            sdb = null;
        }
    }

    private object Info() => new {
        id = Duid, name = Name, version = "2.0.25",
        device = new {
            type = "Samsung SmartTV", name = Name, modelName = spec[0], model = spec[1], OS = "Tizen",
            firmwareVersion = spec[2], resolution = "3840x2160", duid = Duid,
            developerMode = DeveloperMode ? "1" : "0", developerIP = DeveloperIp, ip = Address,
            wifiMac = $"f4:7b:09:1e:00:{byte.Parse(Address.Split('.')[^1]):x2}", networkType = "wired",
            PowerState = "on", TokenAuthSupport = "true"
        }
    };

    private IResult SetRunning(string id, bool running) {
        if (Find(id) is not { } app) {
            return Results.NotFound();
        }
        app.Running = running;
        return Results.Json(true);
    }

    private async Task RemoteAsync(HttpContext ctx) {
        if (!ctx.WebSockets.IsWebSocketRequest) {
            ctx.Response.StatusCode = 400;
            return;
        }
        using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
        // Every connection is accepted straight away with no token, whereas a TV that reports
        // TokenAuthSupport asks on screen before allowing a new remote.
        await StandIns.SendAsync(ws, new { @event = "ms.channel.connect", data = new { clients = Array.Empty<object>(), id = Guid.NewGuid().ToString() } });
        while (await StandIns.ReceiveAsync(ws) is { } text) {
            try {
                var m = JsonNode.Parse(text);
                if ((string?)m?["method"] == "ms.remote.control" && (string?)m["params"]?["DataOfCmd"] is { } key) {
                    Keys.Enqueue(key);
                    Console.WriteLine($"[TV {Address}] key {key}");
                }
            } catch (Exception) {
                // not JSON: ignored
            }
        }
    }

    internal async Task StopDebugAsync(string id) {
        if (debuggers.TryRemove(id, out var d)) {
            await d.DisposeAsync();
        }
    }

    public async ValueTask DisposeAsync() {
        foreach (var id in debuggers.Keys.ToArray()) {
            await StopDebugAsync(id);
        }
        foreach (var app in new[] { sdb, rest }) {
            if (app != null) {
                await app.StopAsync();
                await app.DisposeAsync();
            }
        }
        if (Directory.Exists(PackageDir)) {
            Directory.Delete(PackageDir, true);
        }
    }
}
