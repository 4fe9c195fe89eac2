// Starts every stand-in in this process (the TVs, GitHub, catalog, Samsung sign-in and CA, licence server).
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace TorvoTor.Stubs;

public sealed class StandInOptions {
    public bool NoEmail { get; set; }
    public int AheadMinutes { get; set; }
    public string DataDir { get; set; } = StandIns.FindDataDir();
    public int ServicesPort { get; set; } = 5080;
    public string[] TvAddresses { get; set; } = ["127.0.0.1", "127.0.0.2"];
}

public sealed class StandInHost : IAsyncDisposable {
    internal readonly List<Tv> tvs = [];
    internal WebApplication? services;

    public IReadOnlyList<Tv> Tvs => tvs;

    public async ValueTask DisposeAsync() {
        foreach (var tv in tvs) {
            await tv.DisposeAsync();
        }
        if (services != null) {
            await services.StopAsync();
            await services.DisposeAsync();
        }
    }
}

public static class StandIns {
    public static async Task<StandInHost> StartAsync(StandInOptions options) {
        options.DataDir = Path.GetFullPath(options.DataDir);
        var host = new StandInHost();
        try {
            for (var i = 0; i < options.TvAddresses.Length; i++) {
                var tv = new Tv(options.TvAddresses[i], i);
                host.tvs.Add(tv);
                await tv.StartAsync();
            }
            var web = host.services = NewApp($"http://127.0.0.1:{options.ServicesPort}");
            GitHub.Map(web, options);
            Samsung.Map(web, options);
            License.Map(web);
            await web.StartAsync();
        } catch {
            await host.DisposeAsync();
            throw;
        }
        return host;
    }

    internal static string FindDataDir() {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent) {
            foreach (var dir in new[] { Path.Combine(d.FullName, "data"), Path.Combine(d.FullName, "stubs", "data") }) {
                if (File.Exists(Path.Combine(dir, "catalog.json"))) {
                    return dir;
                }
            }
        }
        return Path.Combine(AppContext.BaseDirectory, "data");
    }

    internal static WebApplication NewApp(string url) {
        var b = WebApplication.CreateSlimBuilder();
        b.Logging.SetMinimumLevel(LogLevel.Warning);
        b.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(1));
        // ASP.NET Core's minimal APIs name JSON properties in camelCase by default. With no naming
        // policy, replies here keep each property's name as written in C#.
        b.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
        var app = b.Build();
        app.Urls.Add(url);
        app.UseWebSockets();
        return app;
    }

    internal static async Task SendAsync(WebSocket ws, object message) =>
        await ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, default);

    // The next text message, or null once the other side has gone.
    internal static async Task<string?> ReceiveAsync(WebSocket ws) {
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        try {
            while (true) {
                var r = await ws.ReceiveAsync(buffer, default);
                if (r.MessageType == WebSocketMessageType.Close) {
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default);
                    return null;
                }
                message.Write(buffer, 0, r.Count);
                if (r.EndOfMessage) {
                    return Encoding.UTF8.GetString(message.ToArray());
                }
            }
        } catch (Exception) {
            return null;
        }
    }
}
