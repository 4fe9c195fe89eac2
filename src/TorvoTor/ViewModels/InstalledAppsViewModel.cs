/*
 * Lists the TV's installed apps in two groups, user apps and then system apps, each sorted by
 * title, and runs launch, stop, uninstall, update and debug on them. Load fetches the list through
 * TvApps and keeps each app by id in _listed. For user apps it also asks InstallService for a
 * newer version to offer as an update. Sdb actions go through RunAsync, which reports success or
 * the TV's reason and then loads again, and Report also shows failures in an error dialog. A debug
 * start that returns a port hands a new DebugConsoleViewModel to OnRequestDebugConsole listeners.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorvoTor.Interfaces;
using TorvoTor.Packaging;
using TorvoTor.Services;

namespace TorvoTor.ViewModels;

/// <summary>The TV's installed apps, grouped (Launcher section).</summary>
public partial class InstalledAppsViewModel : ViewModelBase
{
    private readonly TvContext _tv;
    private readonly TvApps _apps;
    private readonly InstallService _install;
    private readonly IDialogService _dialogs;
    private readonly ILocalizationService _localization;
    /// <summary>
    /// Holds the apps of the last load by id. RunAsync only acts on ids found here, and Uninstall
    /// reads the app from it to get its package id.
    /// </summary>
    private readonly Dictionary<string, TvAppInfo> _listed = new();
    /// <summary>
    /// Numbers the loads, so only the newest one fills Groups.
    /// </summary>
    private int _loads;

    public InstalledAppsViewModel(TvContext tv, TvApps apps, InstallService install, IDialogService dialogs,
        ILocalizationService localization)
    {
        (_tv, _apps, _install, _dialogs, _localization) = (tv, apps, install, dialogs, localization);
        // TvContext raises a change for Ip whenever its device changes, so choosing another TV
        // reloads the list.
        tv.PropertyChanged += async (_, e) =>
        {
            if (e.PropertyName == nameof(TvContext.Ip)) await LoadCommand.ExecuteAsync(null);
        };
    }

    public event Action<DebugConsoleViewModel>? OnRequestDebugConsole;

    public ObservableCollection<InstalledAppGroup> Groups { get; } = new();

    [ObservableProperty] private bool isLoading;
    [ObservableProperty] private bool isBusy;
    /// <summary>What the last action ended with (failures are also shown in a dialog).</summary>
    [ObservableProperty] private string statusText = string.Empty;

    private string L(string key) => _localization.GetString(key);

    [RelayCommand]
    private async Task Load()
    {
        var load = ++_loads;
        Groups.Clear();
        _listed.Clear();
        // Without a TV the list stays empty and nothing shows as loading.
        IsLoading = _tv.HasTv;
        if (!_tv.HasTv) return;
        var (apps, error) = await _apps.ListAsync(_tv.Ip);
        // A newer load started while this one waited, for example after an IP change. This result
        // is dropped, and IsLoading is left for the newer load.
        if (load != _loads) return;
        IsLoading = false;
        if (error is not null)
        {
            Report(string.Format(L("statusTvRefused"), _tv.Ip, error), false);
            return;
        }
        // If an id appears twice, the later entry wins.
        foreach (var app in apps) _listed[app.Id] = app;
        // User apps come first, then system apps.
        foreach (var (system, title) in new[] { (false, "lblYourApps"), (true, "lblToolboxSystemApps") })
        {
            var group = new InstalledAppGroup { Title = L(title) };
            foreach (var app in apps.Where(a => a.IsSystem == system).OrderBy(a => a.Title, StringComparer.CurrentCultureIgnoreCase))
            {
                // System apps never get an update check.
                var newer = system ? null : _install.NewerVersion(app.Id, app.Version);
                group.Apps.Add(new InstalledAppViewModel
                {
                    App = new InstalledApp
                    {
                        Id = app.Id, Title = app.Title, Subtitle = $"{app.Id} · {app.Version}",
                        Detail = string.Join(" · ", new[] { app.IsRunning ? L("lblAppRunning") : "",
                            newer is null ? "" : string.Format(L("lblUpdateTo"), newer) }.Where(t => t.Length > 0)),
                        CanUninstall = !system, HasUpdate = newer is not null
                    }
                });
            }
            // A group with no apps is not shown.
            if (group.Apps.Count > 0) Groups.Add(group);
        }
    }

    [RelayCommand]
    private Task Launch(InstalledApp? app) => RunAsync(app, id => _apps.LaunchAsync(_tv.Ip, id), "statusAppLaunched");

    [RelayCommand]
    private Task Stop(InstalledApp? app) => RunAsync(app, id => _apps.StopAsync(_tv.Ip, id), "statusAppStopped");

    [RelayCommand]
    private async Task Uninstall(InstalledApp? app)
    {
        // System apps are refused with a dialog and sdb isn't called. A null app goes on to
        // RunAsync, which returns without acting.
        if (app is { CanUninstall: false }) Report(string.Format(L("statusUninstallNotAllowed"), app.Title), true);
        else await RunAsync(app, id => _apps.UninstallAsync(_tv.Ip, _listed[id]), "statusAppUninstalled");
    }

    [RelayCommand]
    private async Task Update(InstalledApp? app)
    {
        if (app is null) return;
        IsBusy = true;
        // Updates don't go through RunAsync. The result's Success and Message decide the report,
        // and the list is loaded again afterwards.
        var result = await _install.UpdateAsync(_tv.Ip, app.Id);
        IsBusy = false;
        Report(result.Success ? string.Format(L("statusAppUpdated"), app.Title)
            : string.Format(L("statusTvRefused"), app.Title, result.Message), !result.Success);
        await Load();
    }

    [RelayCommand]
    private async Task Debug(InstalledApp? app)
    {
        if (app is null) return;
        IsBusy = true;
        var (port, reason) = await _apps.DebugAsync(_tv.Ip, app.Id);
        IsBusy = false;
        // Only a parsed port opens a console. Otherwise the TV's reason is reported as a failure.
        if (port is { } p) OnRequestDebugConsole?.Invoke(new DebugConsoleViewModel(_tv.Ip, app.Id, p));
        else Report(string.Format(L("statusTvRefused"), app.Title, reason), true);
    }

    /// <summary>Runs one sdb action on the app, reports how it ended and lists the apps again.</summary>
    private async Task RunAsync(InstalledApp? app, Func<string, Task<SdbResult>> action, string doneKey)
    {
        // Does nothing for a null app or one missing from the last list.
        if (app is null || !_listed.ContainsKey(app.Id)) return;
        IsBusy = true;
        var r = await action(app.Id);
        IsBusy = false;
        // Succeeded also counts a zero exit as failed when the output mentions "failed".
        var ok = TvApps.Succeeded(r);
        Report(ok ? string.Format(L(doneKey), app.Title) : string.Format(L("statusTvRefused"), app.Title, TvApps.Reason(r)), !ok);
        await Load();
    }

    private void Report(string text, bool failed)
    {
        StatusText = text;
        System.Diagnostics.Trace.WriteLine("[Apps] " + text);
        // The dialog isn't awaited, so the caller can go on to reload the list.
        if (failed) _ = _dialogs.ShowErrorAsync(text);
    }
}

public sealed class InstalledAppGroup
{
    public string Title { get; init; } = string.Empty;
    public ObservableCollection<InstalledAppViewModel> Apps { get; } = new();
}

public sealed class InstalledAppViewModel
{
    public InstalledApp App { get; init; } = new();
    public IImage? Icon { get; init; }
}

public sealed class InstalledApp
{
    public string Id { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Subtitle { get; init; } = string.Empty;
    public string Detail { get; init; } = string.Empty;
    public bool HasDetail => !string.IsNullOrEmpty(Detail);
    public bool HasIcon { get; init; }
    public bool ShowInitial => !HasIcon;
    /// <summary>
    /// Shows the first character of the title in upper case, or "?" for an empty title.
    /// </summary>
    public string Initial => string.IsNullOrEmpty(Title) ? "?" : Title[..1].ToUpperInvariant();
    public IBrush AccentBrush => Styles.DesignTheme.Brush("Accent");
    public bool CanUninstall { get; init; }
    public bool HasUpdate { get; init; }
}
