/*
 * Lists the apps installed on one TV and starts them on request. LoadAsync fetches the list
 * through TvApps, sorts it by title and puts each app into one of three collections: agent apps,
 * then system apps, else the user's apps. The launch commands share LaunchAsync, which differs
 * only in the TvApps method passed in: the REST interface for LaunchAgentAppControl, the other
 * path for the rest. Every outcome is written to StatusText and traced.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using TorvoTor.Extensions;
using TorvoTor.Models;
using TorvoTor.Services;

namespace TorvoTor.ViewModels;

/// <summary>The TV toolbox: the TV's apps, its system apps and agent apps, each started from here.</summary>
public partial class TvToolboxViewModel : ViewModelBase
{
    private readonly TvApps _apps;

    /// <summary>
    /// Resolves TvApps from the application's service container when the caller passes only an
    /// address.
    /// </summary>
    public TvToolboxViewModel(string ip) : this(ip, App.Services.GetRequiredService<TvApps>()) { }

    public TvToolboxViewModel(string ip, TvApps apps)
    {
        Ip = ip;
        _apps = apps;
    }

    public string Ip { get; }

    public ObservableCollection<ToolboxItem> Apps { get; } = new();
    public ObservableCollection<ToolboxItem> SystemApps { get; } = new();
    public ObservableCollection<ToolboxItem> AgentApps { get; } = new();

    [ObservableProperty] private string statusText = string.Empty;

    /// <summary>Lists the TV's apps: agent apps apart, the rest split into the user's apps and system apps.</summary>
    public async Task LoadAsync()
    {
        StatusText = "statusReadingApps".Localized();
        // The apps list is used below even when an error is returned.
        var (apps, error) = await _apps.ListAsync(Ip);
        // The lists are cleared only after the answer arrives, so the previous entries stay
        // visible while waiting.
        foreach (var list in new[] { Apps, SystemApps, AgentApps }) list.Clear();
        // Sorted case-insensitively under the current culture; an agent app goes to AgentApps even
        // when it is also a system app.
        foreach (var app in apps.OrderBy(a => a.Title, StringComparer.CurrentCultureIgnoreCase))
        {
            // A system app of the platform is marked for caution, but the warning text is only set
            // on agent apps marked so.
            var caution = app.IsSystem && app.IsPlatform;
            var item = new ToolboxItem
            {
                Name = app.Title, AppId = app.Id, Version = app.Version, IsCautionRequired = caution,
                Description = app.IsRunning ? "lblAppRunning".Localized() : string.Empty,
                Warning = app.IsAgent && caution ? "lblToolboxSystemAppCaution".Localized() : string.Empty
            };
            (app.IsAgent ? AgentApps : app.IsSystem ? SystemApps : Apps).Add(item);
        }
        // The count uses the whole returned list; with an error the refusal status names the
        // address and the error instead.
        StatusText = error is null ? string.Format("statusToolboxListed".Localized(), apps.Count, Ip)
            : string.Format("statusTvRefused".Localized(), Ip, error);
    }

    /// <summary>
    /// The three list commands run the same launch; they are separate so each list can bind its own
    /// command.
    /// </summary>
    [RelayCommand] private Task LaunchApp(ToolboxItem? item) => LaunchAsync(item, _apps.LaunchAsync);
    [RelayCommand] private Task LaunchSystemApp(ToolboxItem? item) => LaunchAsync(item, _apps.LaunchAsync);
    [RelayCommand] private Task LaunchAgentApp(ToolboxItem? item) => LaunchAsync(item, _apps.LaunchAsync);

    /// <summary>Asks the TV to start the app for another caller (its REST interface) instead of through sdb.</summary>
    [RelayCommand] private Task LaunchAgentAppControl(ToolboxItem? item) => LaunchAsync(item, _apps.LaunchViaRestAsync);

    /// <summary>
    /// The launch delegate takes the TV address and app id; a null item does nothing, and TvApps
    /// decides from the result whether it succeeded and why not.
    /// </summary>
    private async Task LaunchAsync(ToolboxItem? item, Func<string, string, Task<SdbResult>> launch)
    {
        if (item is null) return;
        var r = await launch(Ip, item.AppId);
        StatusText = TvApps.Succeeded(r) ? string.Format("statusAppLaunched".Localized(), item.Name)
            : string.Format("statusTvRefused".Localized(), item.Name, TvApps.Reason(r));
        System.Diagnostics.Trace.WriteLine("[Toolbox] " + StatusText);
    }
}
