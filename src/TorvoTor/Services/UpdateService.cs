/*
 * Checks whether a newer TorvoTor release exists and acts on the user's answer. CheckAsync picks
 * the newest suitable release through Newest and CompareVersions, and picks the download for this
 * OS through AssetForThisOs. CheckAndShowAsync turns the check into a localized status line. When
 * a newer version exists, it opens the update dialog, then opens the release page or downloads and
 * opens the installer. OpenDialog records the dialog on screen so a second check does not stack
 * another one on it. CheckAtStartAsync does this once, after a main window exists.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using TorvoTor.Catalog;
using TorvoTor.Helpers;
using TorvoTor.Interfaces;
using TorvoTor.Models;
using TorvoTor.ViewModels;
using TorvoTor.Views;

namespace TorvoTor.Services;

/// <summary>The update check: this version against the newest release of TorvoTor on GitHub (pre-releases
/// only with beta updates on), the update dialog, the release page, and the download into the data folder,
/// handed to the system to install.</summary>
public sealed class UpdateService
{
    public const string Repo = "TorvoTor/TorvoTor";

    private readonly CatalogService _catalog;
    private readonly ILocalizationService _localization;
    private readonly SettingsViewModel _settings;
    /// <summary>
    /// Set only once the start check really runs, so a call made before the main window exists can
    /// be repeated later.
    /// </summary>
    private bool _checkedAtStart;

    public UpdateService(CatalogService catalog, ILocalizationService localization, SettingsViewModel settings)
    {
        _catalog = catalog;
        _localization = localization;
        _settings = settings;
    }

    /// <summary>Hands the downloaded update to the system to open (its installer); replaceable.</summary>
    public static Action<string> OpenFile { get; set; } =
        path => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });

    /// <summary>The update dialog on screen, if any.</summary>
    public UpdateDialog? OpenDialog { get; private set; }

    /// <summary>
    /// Fills a localized template that has a single placeholder.
    /// </summary>
    private string F(string key, object arg) => string.Format(_localization.GetString(key), arg);

    public async Task<UpdateCheckResult> CheckAsync()
    {
        var settings = AppSettings.Default;
        var current = settings.AppVersion;
        // Pre-releases count when either the beta toggle is on or the release channel is "beta".
        // Errors from fetching releases are not caught here.
        var release = Newest(await _catalog.GetReleasesAsync(Repo), settings.BetaUpdates || settings.ReleaseChannel == "beta");
        // With no release, both versions are the current one and IsNewer is false. Otherwise the
        // tag loses its "v" and IsNewer requires a strictly higher version.
        return release is null
            ? new UpdateCheckResult(current, current, string.Empty, string.Empty, null, false)
            : new UpdateCheckResult(current, release.Tag.TrimStart('v', 'V'), release.Notes, release.HtmlUrl,
                AssetForThisOs(release.Assets)?.DownloadUrl, CompareVersions(release.Tag, current) > 0);
    }

    /// <summary>The release with the highest version, pre-releases only when <paramref name="beta"/>.</summary>
    public static GitHubRelease? Newest(IEnumerable<GitHubRelease> releases, bool beta) =>
        releases.Where(r => beta || !r.Prerelease).MaxBy(r => r.Tag, Comparer<string>.Create(CompareVersions));

    /// <summary>Compares versions by their numbers ("v" prefix and "+build" ignored); a version with a suffix
    /// ("-beta.2", "rc1") comes before the same version without one.</summary>
    public static int CompareVersions(string a, string b)
    {
        static (int[] Numbers, string Suffix) Parse(string v)
        {
            // Traced: "v1.2.3-beta.2+abc" loses its build part and its "v", leaving
            // "1.2.3-beta.2". Then core is "1.2.3", the numbers are [1,2,3] and the suffix is
            // "beta.2".
            v = v.Trim().TrimStart('v', 'V').Split('+')[0];
            var core = new string(v.TakeWhile(c => char.IsAsciiDigit(c) || c == '.').ToArray());
            return (core.Split('.', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray(), v[core.Length..].TrimStart('-', '.'));
        }
        var (na, sa) = Parse(a);
        var (nb, sb) = Parse(b);
        // Missing parts count as 0, so "1.2" equals "1.2.0"; the first part that differs decides.
        for (var i = 0; i < Math.Max(na.Length, nb.Length); i++)
            if (na.ElementAtOrDefault(i).CompareTo(nb.ElementAtOrDefault(i)) is var c and not 0) return c;
        // When exactly one suffix is empty, that side wins: "1.0" against "1.0-rc1" gives a
        // positive result. Two empty suffixes give 0.
        if (sa.Length == 0 || sb.Length == 0) return sb.Length.CompareTo(sa.Length);
        // A suffix that starts with a symbol is compared as plain text.
        if (!char.IsLetterOrDigit(sa[0]) || !char.IsLetterOrDigit(sb[0])) return string.Compare(sa, sb, StringComparison.OrdinalIgnoreCase);
        var la = new string(sa.TakeWhile(char.IsLetter).ToArray());
        var lb = new string(sb.TakeWhile(char.IsLetter).ToArray());
        // The letter prefixes are compared first, and if they are equal the rest is compared as a
        // version. "beta.2" against "beta.10" gives [2] against [10], which is negative.
        return string.Compare(la, lb, StringComparison.OrdinalIgnoreCase) is var l and not 0 ? l : CompareVersions(sa[la.Length..], sb[lb.Length..]);
    }

    /// <summary>The asset for this operating system (and architecture, when several fit).</summary>
    public static Asset? AssetForThisOs(IEnumerable<Asset> assets)
    {
        // Names are matched on these substrings, case-insensitively.
        string[] os = OperatingSystem.IsWindows() ? ["win"] : OperatingSystem.IsMacOS() ? ["osx", "mac"] : ["linux"];
        var arch = RuntimeInformation.OSArchitecture.ToString();
        // Assets whose name contains the architecture, such as "X64" or "Arm64", come first; the
        // rest keep release order. The result is null when no name fits the OS.
        return assets.Where(a => os.Any(o => a.Name.Contains(o, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(a => a.Name.Contains(arch, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
    }

    /// <summary>Once, after the start: checks and shows the dialog when a newer version is out.</summary>
    public async Task CheckAtStartAsync()
    {
        // Without a main window the flag stays unset, so a later call still runs the check.
        if (_checkedAtStart || DialogService.Owner is null) return;
        _checkedAtStart = true;
        _settings.UpdateStatus = await CheckAndShowAsync();
    }

    /// <summary>Checks, shows the dialog when a newer version is out and does what the user chose there;
    /// returns the status line.</summary>
    public async Task<string> CheckAndShowAsync()
    {
        UpdateCheckResult result;
        try { result = await CheckAsync(); }
        catch (Exception ex)
        {
            Trace.WriteLine($"[Update] Check failed: {ex.Message}");
            // A failed check becomes a status line with the exception's message and shows no
            // dialog.
            return F("UpdateCheckFailed", ex.Message);
        }
        Trace.WriteLine($"[Update] This version {result.CurrentVersion}, newest {result.LatestVersion}");
        if (!result.IsNewer) return F("UpdateUpToDate", result.CurrentVersion);
        var available = F("UpdateAvailable", result.LatestVersion);
        // A dialog already on screen is left alone; only the status is returned.
        if (OpenDialog is not null) return available;

        var dialog = new UpdateDialog();
        dialog.Initialize(result);
        switch (await ShowAsync(dialog))
        {
            case UpdateDialogChoice.OpenReleasePage:
                // The page is handed to the shell. A failure is only logged and still returns the
                // available status.
                try { Process.Start(new ProcessStartInfo(result.ReleaseUrl) { UseShellExecute = true }); }
                catch (Exception ex) { Trace.WriteLine($"[Update] Couldn't open {result.ReleaseUrl}: {ex.Message}"); }
                return available;
            // Without a download URL this case does not match, so the choice falls through to
            // default.
            case UpdateDialogChoice.Download when result.DownloadUrl is not null:
                var progress = new UpdateDialog();
                progress.Initialize(result);
                progress.SetDownloading(true);
                // The progress dialog is not awaited, so the download runs while it is shown.
                // ShowAsync also makes it the OpenDialog.
                _ = ShowAsync(progress);
                try
                {
                    var path = await DownloadAsync(result.DownloadUrl,
                        percent => progress.UpdateProgress(percent, F("UpdateDownloading", result.LatestVersion)));
                    Trace.WriteLine($"[Update] Saved {path}");
                    // If opening the file fails, the downloaded path is still reported along with
                    // the error.
                    try { OpenFile(path); }
                    catch (Exception ex)
                    {
                        Trace.WriteLine($"[Update] Couldn't open {path}: {ex.Message}");
                        return string.Format(_localization.GetString("UpdateOpenFailed"), path, ex.Message);
                    }
                    // The main window closes only after the installer has been handed over.
                    DialogService.Owner?.Close();
                    return F("UpdateDownloaded", path);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"[Update] Download failed: {ex.Message}");
                    return F("UpdateDownloadFailed", ex.Message);
                }
                finally { progress.Close(); }
            default:
                return available;
        }
    }

    /// <summary>Downloads the update into the data folder's updates/ folder, reporting percent done.</summary>
    public static async Task<string> DownloadAsync(string url, Action<int> progress)
    {
        var folder = Path.Combine(AppSettings.DataFolder, "updates");
        Directory.CreateDirectory(folder);
        // The file is named after the URL's last path segment, and File.Create replaces an
        // existing file of that name.
        var path = Path.Combine(folder, Path.GetFileName(new Uri(url).LocalPath));
        using var response = await CatalogService.Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        // With no Content-Length the total is 0, so the loop reports nothing and only the final
        // 100 is sent.
        var total = response.Content.Headers.ContentLength ?? 0;
        await using (var source = await response.Content.ReadAsStreamAsync())
        await using (var file = File.Create(path))
        {
            var buffer = new byte[81920];
            long done = 0;
            for (int n; (n = await source.ReadAsync(buffer)) > 0;)
            {
                await file.WriteAsync(buffer.AsMemory(0, n));
                done += n;
                // Computed in long: with total 200000 and done 81920, this reports 40.
                if (total > 0) progress((int)(done * 100 / total));
            }
        }
        progress(100);
        return path;
    }

    private async Task<UpdateDialogChoice> ShowAsync(UpdateDialog dialog)
    {
        var closed = new TaskCompletionSource();
        dialog.Closed += (_, _) =>
        {
            // Cleared only if this dialog is still the recorded one. Once the progress dialog
            // replaces the choice dialog, closing the first must not clear the second.
            if (OpenDialog == dialog) OpenDialog = null;
            closed.TrySetResult();
        };
        OpenDialog = dialog;
        // Opens modal over the main window only when that window is visible; otherwise it opens as
        // a free-standing window.
        if (DialogService.Owner is { IsVisible: true } owner) _ = dialog.ShowDialog(owner);
        else dialog.Show();
        await closed.Task;
        // A dialog closed without a choice yields the enum's default value.
        return dialog.ViewModel.DialogResult.GetValueOrDefault();
    }
}
