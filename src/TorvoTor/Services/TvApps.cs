using System.Text.RegularExpressions;

namespace TorvoTor.Services;

/// <summary>One app as the TV's <c>vd_applist</c> lists it.</summary>
public sealed record TvAppInfo(string Id, string Title, string Version, bool IsSystem, bool IsRunning)
{
    /// <summary>A platform component (not a store app): starting or stopping it can change the TV's settings.</summary>
    public bool IsPlatform => Id.StartsWith("org.tizen.") || Id.StartsWith("com.samsung.");

    /// <summary>A helper that works for other apps (its id or title says agent, helper, service or daemon).</summary>
    public bool IsAgent => Regex.IsMatch(Id + " " + Title, "agent|helper|service|daemon", RegexOptions.IgnoreCase);

    /// <summary>The package a widget app belongs to (<c>PKGID0001.App</c> -> <c>PKGID0001</c>), which sdb uninstalls.</summary>
    public string PackageId => Regex.Match(Id, @"^([A-Za-z0-9]{10})\.").Groups[1].Value is { Length: > 0 } p ? p : Id;
}

/// <summary>The TV's installed apps and what sdb does with them: list, launch, stop, uninstall, start in debug mode.</summary>
public sealed partial class TvApps
{
    /// <summary>
    /// A client for the REST calls only; each call is capped at 10 seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly SdbClient _sdb;

    public TvApps(SdbClient sdb) => _sdb = sdb;

    /// <summary>The apps, or the TV's reason why there are none.</summary>
    public async Task<(IReadOnlyList<TvAppInfo> Apps, string? Error)> ListAsync(string ip)
    {
        // sdb is connected to the TV before the list command runs.
        await _sdb.ConnectAsync(ip);
        var r = await _sdb.RunAsync(ip, "shell", "0", "vd_applist");
        // A refused answer gives no apps and the TV's reason. A successful answer with nothing
        // parsed gives no apps and a null error.
        return Succeeded(r) ? (ParseAppList(r.Output), null) : (Array.Empty<TvAppInfo>(), Reason(r));
    }

    public Task<SdbResult> LaunchAsync(string ip, string id) => _sdb.RunAsync(ip, "shell", "0", "was_execute", id);

    public Task<SdbResult> StopAsync(string ip, string id) => _sdb.RunAsync(ip, "shell", "0", "was_kill", id);

    /// <summary>
    /// The package id is used here, not the app id, because sdb uninstalls whole packages.
    /// </summary>
    public Task<SdbResult> UninstallAsync(string ip, TvAppInfo app) => _sdb.RunAsync(ip, "uninstall", app.PackageId);

    /// <summary>Starts the app through the TV's REST interface (<c>POST /api/v2/applications/ID</c>), the way other apps ask for it.</summary>
    public async Task<SdbResult> LaunchViaRestAsync(string ip, string id)
    {
        try
        {
            // The id is escaped so that it stays one path segment.
            using var response = await Http.PostAsync($"http://{ip}:{TvApi.Port}/api/v2/applications/{Uri.EscapeDataString(id)}", null);
            // Shaped like an sdb answer, with 0 on a 2xx status and 1 otherwise, so Reason reads
            // it. For example, a 404 gives "404 Not Found".
            return new SdbResult(response.IsSuccessStatusCode ? 0 : 1, $"reason: {(int)response.StatusCode} {response.ReasonPhrase}");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new SdbResult(1, "reason: " + ex.Message);
        }
    }

    /// <summary>Starts the app in debug mode: the DevTools port, or the TV's reason.</summary>
    public async Task<(int? Port, string Reason)> DebugAsync(string ip, string id)
    {
        var r = await _sdb.RunAsync(ip, "shell", "0", "debug", id);
        // The port is read only from a successful answer. A found port comes back with an empty
        // reason.
        var port = Succeeded(r) ? ParseDebugPort(r.Output) : null;
        return (port, port is null ? Reason(r) : string.Empty);
    }

    /// <summary>sdb's shell often ends with 0 even when the TV refused: its answer says "failed" then.</summary>
    public static bool Succeeded(SdbResult r) => r.Ok && !r.Output.Contains("failed", StringComparison.OrdinalIgnoreCase);

    /// <summary>The TV's reason in a failed answer ("... reason: X"), else its last line.</summary>
    public static string Reason(SdbResult r)
    {
        // The reason runs to the end of its line; for example, "install failed reason: not found"
        // gives "not found". Output with no "reason:" gives its last non-empty line, and empty
        // output gives "".
        var m = ReasonRegex().Match(r.Output);
        return m.Success ? m.Groups[1].Value.Trim() : r.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries).LastOrDefault()?.Trim() ?? "";
    }

    /// <summary>The port in "... with debug 1 port: N".</summary>
    public static int? ParseDebugPort(string output) =>
        PortRegex().Match(output) is { Success: true } m ? int.Parse(m.Groups[1].Value) : null;

    /// <summary><c>vd_applist</c>: "key = value" lines per app, "====" between apps, "applist end" at the end.</summary>
    public static IReadOnlyList<TvAppInfo> ParseAppList(string output)
    {
        var apps = new List<TvAppInfo>();
        var fields = new Dictionary<string, string>();
        void Flush()
        {
            // A block without app_tizen_id is dropped. A missing title falls back to the id, and
            // the flags are true only for exactly "1".
            if (fields.TryGetValue("app_tizen_id", out var id) && id.Length > 0)
                apps.Add(new TvAppInfo(id, fields.GetValueOrDefault("app_title") is { Length: > 0 } t ? t : id,
                    fields.GetValueOrDefault("app_version", ""), fields.GetValueOrDefault("app_is_system") == "1",
                    fields.GetValueOrDefault("app_running") == "1"));
            fields.Clear();
        }
        foreach (var line in output.Split('\n'))
        {
            var eq = line.IndexOf('=');
            // The separator check comes first, because a "====" line contains '=' and would
            // otherwise be read as a field.
            if (line.TrimStart().StartsWith("====") || line.Contains("applist end")) Flush();
            else if (eq > 0) fields[line[..eq].Trim()] = line[(eq + 1)..].Trim();
        }
        // Catches a last app with no separator after it. An empty block adds nothing, so flushing
        // twice is harmless.
        Flush();
        return apps;
    }

    [GeneratedRegex(@"reason:\s*(.+)")]
    private static partial Regex ReasonRegex();

    [GeneratedRegex(@"port:\s*(\d+)")]
    private static partial Regex PortRegex();
}
