/*
 * Takes a catalog app from its release asset to an installed, optionally launched app on the TV.
 * InstallAsync downloads the asset into memory and reads it as a package. It then asks the app's
 * declared fields, gets certificates, and injects and signs on a pool thread. Finally it writes
 * the .wgt and installs it through the sdb client, retrying once after an uninstall when the
 * failure looks like a conflict. Dialogs and the certificate check run on the UI thread. Update
 * lookups share one cached task that maps app ids from config.xml to catalog releases, and a
 * failed load clears that cache.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Avalonia.Threading;
using TorvoTor.Catalog;
using TorvoTor.Certificate;
using TorvoTor.Helpers;
using TorvoTor.Interfaces;
using TorvoTor.Models;
using TorvoTor.Services;
using TorvoTor.Views;

namespace TorvoTor.Packaging;

/// <summary>What an install ended with: installed or not, and why not.</summary>
public sealed record InstallResult(bool Success, string Message, string? AppId = null);

/// <summary>The install pipeline: download the asset, ask the app's declared fields, put the per-app settings
/// into the package, sign it, install it on the TV through sdb (and launch it), as the Installing settings say.</summary>
public sealed class InstallService
{
    /// <summary>
    /// One static client serves every download this service makes, including the catalog lookups.
    /// </summary>
    private static readonly HttpClient Http = CreateHttp();

    private readonly SdbClient _sdb;
    private readonly SamsungCertificateService _certificates;
    private readonly ILocalizationService _localization;
    private readonly CatalogService _catalog;
    /// <summary>
    /// This is the release map's loading task, started on first use and shared by NewerVersion and
    /// UpdateAsync. It is set back to null when loading fails, so the next call starts over.
    /// </summary>
    private Task<Dictionary<string, CatalogRelease>>? _releases;

    public InstallService(SdbClient sdb, SamsungCertificateService certificates, ILocalizationService localization, CatalogService catalog)
    {
        _sdb = sdb;
        _certificates = certificates;
        _localization = localization;
        _catalog = catalog;
    }

    /// <summary>The window an install's dialogs belong to; the main window when not set.</summary>
    public Avalonia.Controls.Window? DialogOwner { get; set; }

    /// <summary>
    /// A catalog app paired with the release asset found for it and the version its package's
    /// config.xml states.
    /// </summary>
    private sealed record CatalogRelease(CatalogApp App, Asset Asset, string Version);

    /// <summary>
    /// Most failures come back as an unsuccessful InstallResult instead of an exception, and each
    /// result is logged through Done.
    /// </summary>
    public async Task<InstallResult> InstallAsync(string tvIp, CatalogApp app, Asset asset, IProgress<string>? progress = null)
    {
        var settings = AppSettings.Default;
        string? appId = null, temp = null;
        Trace.WriteLine($"[Install] {app.Name}: {asset.Name} on {tvIp}");
        try
        {
            // Starting at -1 makes the first read report, even at 0%. Later reads that leave the
            // whole percent unchanged are dropped. For example, with 80 KiB reads of a
            // 100,000,000-byte file, each read adds about 0.08%, so roughly one read in twelve
            // reports.
            var lastPercent = -1;
            var bytes = await DownloadAsync(asset.DownloadUrl, percent =>
            {
                // The assignment inside the argument both records the new percent and puts it into
                // the text.
                if (percent != lastPercent) progress?.Report(string.Format(Text("installDownloading"), lastPercent = percent));
            });
            // A download that is not a zip throws here, and a config.xml without an application id
            // throws on the next line. Both end in the general catch as installFailed.
            var package = WidgetPackage.Read(bytes);
            appId = package.AppId;
            var values = await AskUserSettingsAsync(app, appId);
            // A null result means the fields dialog was cancelled or had no owner window. The
            // result still carries the app id read above.
            if (values == null) return Done(new(false, Text("installCancelled"), appId));

            progress?.Report(Text("installSigning"));
            // A null result means no certificate is available. A cancelled sign-in throws instead
            // and is caught below.
            if (await CertificatesAsync(tvIp, settings) is not { } certificates)
                return Done(new(false, Text("installNoCertificate"), appId));
            var (author, distributor) = certificates;
            // Injection runs before signing, so the injected files are already in the package when
            // WidgetSigner signs it.
            var signed = await Task.Run(() =>
            {
                PackageInjector.Inject(package, app.SettingsKey, values, settings);
                WidgetSigner.Sign(package, author, distributor);
                return package.ToZip();
            });
            // With KeepWgtFile set, the package stays in the data folder's "packages" directory.
            // Otherwise it goes to a fresh temp folder whose path is kept in temp, so the finally
            // block removes it whatever the outcome.
            var folder = settings.KeepWgtFile
                ? Directory.CreateDirectory(Path.Combine(AppSettings.DataFolder, "packages")).FullName
                : temp = Directory.CreateTempSubdirectory("torvotor-").FullName;
            // The asset's file name with its extension swapped, e.g. "player-1.2.zip" becomes
            // "player-1.2.wgt". GetFileName drops any folder part.
            var wgt = Path.Combine(folder, Path.ChangeExtension(Path.GetFileName(asset.Name), ".wgt"));
            await File.WriteAllBytesAsync(wgt, signed);

            // The uninstall's result is not read, so an app missing from the TV does not stop the
            // install.
            if (settings.DeletePrevious) await UninstallAsync(tvIp, appId, progress);
            progress?.Report(Text("installInstalling"));
            var result = await _sdb.RunAsync(tvIp, "install", wgt);
            // There is at most one retry, only when TryOverwrite is on and the output names a
            // conflict. A second failure is reported as it stands.
            if (!Installed(result) && settings.TryOverwrite && IsConflict(result.Output))
            {
                await UninstallAsync(tvIp, appId, progress);
                progress?.Report(Text("installInstalling"));
                result = await _sdb.RunAsync(tvIp, "install", wgt);
            }
            if (!Installed(result)) return Done(new(false, string.Format(Text("installFailed"), Reason(result.Output)), appId));

            if (settings.LaunchOnInstall)
            {
                progress?.Report(Text("installLaunching"));
                // The launch's result is not read, so once the install has passed, the outcome is
                // success.
                await _sdb.RunAsync(tvIp, "shell", "0", "was_execute", appId);
            }
            return Done(new(true, string.Format(Text("installDone"), app.Name), appId));
        }
        catch (OperationCanceledException ex) when (ex is not TaskCanceledException)
        {
            // TaskCanceledException, which HttpClient raises on a timeout, is excluded from the
            // catch above. Timeouts therefore land in the general catch as installFailed, while
            // the sign-in cancel returns its own installCancelled message.
            return Done(new(false, ex.Message, appId));
        }
        catch (Exception ex)
        {
            return Done(new(false, string.Format(Text("installFailed"), ex.Message), appId));
        }
        finally
        {
            // temp is null when KeepWgtFile is set or when the run stopped before the folder step,
            // so nothing is deleted then.
            if (temp != null) Directory.Delete(temp, true);
        }
    }

    /// <summary>The catalog's newer version of an installed app, or null when there is none.</summary>
    public string? NewerVersion(string appId, string installedVersion) =>
        ReleasesAsync().GetAwaiter().GetResult().TryGetValue(appId, out var release)
        && Version.TryParse(release.Version.TrimStart('v'), out var newest)
        && Version.TryParse(installedVersion.TrimStart('v'), out var installed) && newest > installed
            ? release.Version
            : null;

    /// <summary>Installs the catalog's newest release of an installed app.</summary>
    public async Task<InstallResult> UpdateAsync(string tvIp, string appId, IProgress<string>? progress = null) =>
        (await ReleasesAsync()).TryGetValue(appId, out var release)
            ? await InstallAsync(tvIp, release.App, release.Asset, progress)
            : new InstallResult(false, Text("installNoUpdate"), appId);

    private string Text(string key) => _localization.GetString(key);

    /// <summary>
    /// A successful result is logged with just its message, and a failure gets a "failed: " prefix.
    /// </summary>
    private static InstallResult Done(InstallResult result)
    {
        Trace.WriteLine($"[Install] {result.AppId}: {(result.Success ? "" : "failed: ")}{result.Message}");
        return result;
    }

    private async Task UninstallAsync(string tvIp, string appId, IProgress<string>? progress)
    {
        progress?.Report(Text("installUninstalling"));
        await _sdb.RunAsync(tvIp, "uninstall", appId);
    }

    // sdb may end well and still print a failure.
    private static bool Installed(SdbResult result) => result.Ok && !result.Output.Contains("failed", StringComparison.OrdinalIgnoreCase);

    /// <summary>A failure that uninstalling the version on the TV first can cure.</summary>
    public static bool IsConflict(string output) =>
        output.Contains("already", StringComparison.OrdinalIgnoreCase) || output.Contains("not match", StringComparison.OrdinalIgnoreCase);

    /// <summary>The TV's reason from sdb's output ("... reason: Signature invalid").</summary>
    public static string Reason(string output)
    {
        // Takes the last trimmed line that contains "fail" or starts with "error", or the whole
        // trimmed output when none does. For example, "install failed, reason: Signature invalid"
        // yields "Signature invalid".
        var line = output.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Contains("fail", StringComparison.OrdinalIgnoreCase)
            || l.StartsWith("error", StringComparison.OrdinalIgnoreCase)) ?? output.Trim();
        var at = line.IndexOf("reason:", StringComparison.OrdinalIgnoreCase);
        // 7 is the length of "reason:". Without that marker, the whole chosen line is returned.
        return at >= 0 ? line[(at + 7)..].Trim() : line;
    }

    /// <summary>Asks the app's declared fields (filled with the saved values) and keeps the answers; the saved
    /// values when it declares none; null when the user cancels.</summary>
    private async Task<IReadOnlyDictionary<string, string>?> AskUserSettingsAsync(CatalogApp app, string appId)
    {
        var saved = UserSettingsStore.Load(appId);
        // An app without declared fields gets its saved values (possibly empty) and no dialog is
        // shown.
        if (app.UserSettings is not { Fields.Count: > 0 } spec) return saved;
        // The window must be created on the UI thread. With no owner window, the result is null,
        // which InstallAsync treats as a cancel.
        var values = await Dispatcher.UIThread.InvokeAsync(() => (DialogOwner ?? DialogService.Owner) is { } owner
            ? new UserSettingsWindow(app.Name, spec, saved, Text).ShowDialog<Dictionary<string, string>?>(owner)
            : Task.FromResult<Dictionary<string, string>?>(null));
        // Only confirmed answers are stored, so a cancel leaves the saved values as they were.
        if (values != null) UserSettingsStore.Save(appId, values);
        return values;
    }

    /// <summary>Author and distributor certificates as the Installing settings choose them; null when there are none,
    /// and <see cref="OperationCanceledException"/> when the user cancels the Samsung sign-in.</summary>
    private async Task<(X509Certificate2Collection, X509Certificate2Collection)?> CertificatesAsync(string tvIp, AppSettings settings)
    {
        // && binds tighter than ||, so this branch is taken for "own" always, and for "automatic"
        // only when an own path is set.
        if (settings.CertificateType == "own" || settings.CertificateType == "automatic" && settings.OwnCertificatePath.Length > 0)
        {
            // A relative path is resolved against the data folder. Path.Combine returns a rooted
            // path unchanged.
            var path = Path.Combine(AppSettings.DataFolder, settings.OwnCertificatePath);
            if (settings.OwnCertificatePath.Length == 0 || !File.Exists(path)) return null;
            var own = WidgetSigner.Load(path, settings.OwnCertificatePassword);
            // The same certificate collection serves as both author and distributor.
            return (own, own);
        }
        // EnsureAsync runs on the UI thread. A false result throws when the user cancelled, and
        // returns null otherwise.
        if (!await Dispatcher.UIThread.InvokeAsync(() => _certificates.EnsureAsync(tvIp)))
            return _certificates.Cancelled ? throw new OperationCanceledException(Text("installCancelled")) : null;
        return (WidgetSigner.Load(SamsungCertificateService.AuthorPath, SamsungCertificateService.Password),
            WidgetSigner.Load(SamsungCertificateService.DistributorPath, SamsungCertificateService.Password));
    }

    private static HttpClient CreateHttp()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        // Each request sends the program name and its three-part version as the User-Agent.
        http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("TorvoTor", AppSettings.Default.AppVersion));
        return http;
    }

    private static HttpRequestMessage Get(string url)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        var settings = AppSettings.Default;
        // The token is added only when the URL starts with the configured API base (ignoring
        // case). Asset downloads from other hosts go without it.
        if (settings.GitHubToken.Length > 0 && url.StartsWith(settings.GitHubApiUrl, StringComparison.OrdinalIgnoreCase))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.GitHubToken);
        return request;
    }

    private static async Task<byte[]> DownloadAsync(string url, Action<int>? percent = null)
    {
        // ResponseHeadersRead lets the body be read in chunks, so progress can be reported during
        // the download.
        using var response = await Http.SendAsync(Get(url), HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        // Without a Content-Length, total is 0 and no percent is reported at all.
        var total = response.Content.Headers.ContentLength ?? 0;
        await using var stream = await response.Content.ReadAsStreamAsync();
        var bytes = new MemoryStream();
        var chunk = new byte[81920];
        for (int read; (read = await stream.ReadAsync(chunk)) > 0;)
        {
            bytes.Write(chunk, 0, read);
            // The multiplication is done in long arithmetic before the division. For example,
            // 5,000,000 of 20,000,000 bytes gives 25.
            if (total > 0) percent?.Invoke((int)(bytes.Length * 100 / total));
        }
        return bytes.ToArray();
    }

    private async Task<Dictionary<string, CatalogRelease>> ReleasesAsync()
    {
        // The first caller starts the load and later callers await the same task. Both the load
        // and this continuation avoid the caller's context, so NewerVersion's blocking wait is not
        // waiting on work queued to its own thread.
        var loading = _releases ??= Task.Run(LoadReleasesAsync);
        try
        {
            return await loading.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The caller gets an empty map, so NewerVersion returns null and UpdateAsync reports
            // installNoUpdate. The next call loads again.
            _releases = null;
            Trace.TraceWarning("[Install] Couldn't read the catalog: " + ex.Message);
            return new();
        }
    }

    /// <summary>Each catalog app's newest release by the app id its package's config.xml names.</summary>
    private async Task<Dictionary<string, CatalogRelease>> LoadReleasesAsync()
    {
        var (apps, _) = await _catalog.GetCatalogAsync();
        // Only apps with Source "release" and a repo are looked up, all of them at the same time.
        var found = await Task.WhenAll(apps.Where(a => a.Source == "release" && a.Repo.Length > 0).Select(async app =>
        {
            try
            {
                // Releases are taken in the order GetReleasesAsync returns them. The first
                // non-prerelease release with an asset named like OutputName, ignoring case, wins.
                var asset = (await _catalog.GetReleasesAsync(app.Repo)).Where(r => !r.Prerelease)
                    .Select(r => r.Assets.FirstOrDefault(a => a.Name.Equals(app.OutputName, StringComparison.OrdinalIgnoreCase)))
                    .FirstOrDefault(a => a != null);
                if (asset == null) return null;
                // The whole package is downloaded just to read its id and version from config.xml.
                var package = WidgetPackage.Read(await DownloadAsync(asset.DownloadUrl));
                // The cast to a nullable tuple lets the null returns and this value share one
                // return type.
                return ((string Id, CatalogRelease Release)?)(package.AppId, new CatalogRelease(app, asset, package.Version));
            }
            catch (Exception ex)
            {
                // A failing app is logged and left out, and the rest still load.
                Trace.TraceWarning($"[Install] No release of {app.Repo}: {ex.Message}");
                return null;
            }
        }));
        // When two apps' packages share an id, the one earlier in catalog order is kept, because
        // WhenAll keeps input order.
        return found.OfType<(string Id, CatalogRelease Release)>().GroupBy(f => f.Id).ToDictionary(g => g.Key, g => g.First().Release);
    }
}
