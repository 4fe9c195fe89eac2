/*
 * Fetches the community catalog and GitHub release lists through one shared HttpClient and turns
 * the JSON into CatalogApp, GitHubRelease and Asset values. GetCatalogAsync drops entries it
 * cannot read and reports whether any were dropped. GetAssetsAsync picks between a direct download
 * link and the assets of the newest release, which it gets through GetReleasesAsync. Str is the
 * common reader for string properties, giving an empty string when a property is missing or not a
 * string.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text.Json;
using TorvoTor.Helpers;
using TorvoTor.Models;

namespace TorvoTor.Catalog;

/// <summary>One GitHub release: its tag, title, notes, page and assets.</summary>
public sealed record GitHubRelease(string Tag, string Name, string Notes, bool Prerelease, string HtmlUrl, IReadOnlyList<Asset> Assets);

/// <summary>Reads the community catalog (<see cref="AppSettings.CatalogUrl"/>) and GitHub releases
/// (<see cref="AppSettings.GitHubApiUrl"/>, with the GitHub token when one is set).</summary>
public sealed class CatalogService
{
    /// <summary>
    /// Static and public, so every instance and any outside caller share one client; a request
    /// running past 30 seconds throws TaskCanceledException.
    /// </summary>
    public static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// The GitHub API rejects requests that carry no User-Agent header, so the client sets one once
    /// for all requests.
    /// </summary>
    static CatalogService() => Http.DefaultRequestHeaders.UserAgent.ParseAdd("TorvoTor");

    /// <summary>The catalog's apps, and whether every entry could be read.</summary>
    public async Task<(IReadOnlyList<CatalogApp> Apps, bool Complete)> GetCatalogAsync()
    {
        // A failed download, or a root without a "packages" array, is not caught here and
        // propagates to the caller; only per-entry errors are tolerated below.
        using var doc = JsonDocument.Parse(await Http.GetStringAsync(AppSettings.Default.CatalogUrl));
        var apps = new List<CatalogApp>();
        var complete = true;
        foreach (var entry in doc.RootElement.GetProperty("packages").EnumerateArray())
        {
            try
            {
                var app = entry.Deserialize<CatalogApp>()!;
                // An entry without a name is handled like malformed JSON: it is skipped and
                // Complete becomes false.
                if (string.IsNullOrWhiteSpace(app.Name)) throw new JsonException("no name");
                // If "fields" is not an array, EnumerateArray throws InvalidOperationException;
                // the filter below catches it, so the whole entry is dropped.
                if (entry.TryGetProperty("user_settings", out var spec) && spec.ValueKind == JsonValueKind.Object)
                    app.UserSettings = ParseUserSettings(spec);
                apps.Add(app);
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException)
            {
                complete = false;
                Trace.WriteLine($"[Catalog] Skipped an entry: {ex.Message}");
            }
        }
        return (apps, complete);
    }

    /// <summary>
    /// A missing "fields" gives an empty list, "required" counts only when it is JSON true, and
    /// "pattern" is null unless it is a string.
    /// </summary>
    private static UserSettingsSpec ParseUserSettings(JsonElement spec) => new(
        Str(spec, "help_url"),
        spec.TryGetProperty("fields", out var fields)
            ? fields.EnumerateArray().Select(f => new UserSettingsField(Str(f, "key"), Str(f, "label"),
                f.TryGetProperty("required", out var r) && r.ValueKind == JsonValueKind.True, Str(f, "default"),
                f.TryGetProperty("pattern", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null)).ToList()
            : []);

    /// <summary>The repository's releases ("owner/repo"), newest first, drafts left out.</summary>
    public async Task<IReadOnlyList<GitHubRelease>> GetReleasesAsync(string repo)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{AppSettings.Default.GitHubApiUrl.TrimEnd('/')}/repos/{repo}/releases");
        if (!string.IsNullOrWhiteSpace(AppSettings.Default.GitHubToken))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AppSettings.Default.GitHubToken.Trim());
        using var response = await Http.SendAsync(request);
        // A non-success status, such as a rate limit or an unknown repository, throws
        // HttpRequestException to the caller.
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        // The order is kept as the API returns it. A missing or non-integer asset size becomes 0.
        return doc.RootElement.EnumerateArray()
            .Where(r => !(r.TryGetProperty("draft", out var d) && d.ValueKind == JsonValueKind.True))
            .Select(r => new GitHubRelease(Str(r, "tag_name"), Str(r, "name"), Str(r, "body"),
                r.TryGetProperty("prerelease", out var p) && p.ValueKind == JsonValueKind.True, Str(r, "html_url"),
                r.TryGetProperty("assets", out var a)
                    ? a.EnumerateArray().Select(x => new Asset(Str(x, "name"), Str(x, "browser_download_url"),
                        x.TryGetProperty("size", out var s) && s.TryGetInt64(out var n) ? n : 0)).ToList()
                    : []))
            .ToList();
    }

    /// <summary>The assets an app can be installed from: a direct link's file, else its newest release's.</summary>
    public async Task<IReadOnlyList<Asset>> GetAssetsAsync(CatalogApp app)
    {
        if (app.Source == "direct" && !string.IsNullOrEmpty(app.Url))
            return [new Asset(string.IsNullOrEmpty(app.OutputName) ? Path.GetFileName(new Uri(app.Url).LocalPath) : app.OutputName, app.Url, 0)];
        var releases = await GetReleasesAsync(app.Repo);
        // The first non-prerelease is preferred; if every release is a prerelease the first one is
        // used, and with no releases the result is an empty list.
        return (releases.FirstOrDefault(r => !r.Prerelease) ?? releases.FirstOrDefault())?.Assets ?? [];
    }

    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : string.Empty;
}
