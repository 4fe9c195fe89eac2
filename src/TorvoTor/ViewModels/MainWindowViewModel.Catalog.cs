/*
 * Loads the community catalog once, keeps it in memory and turns it into the Apps section's groups
 * of rows. The first call to EnsureReleasesLoadedAsync fetches the apps through CatalogService and
 * builds the groups. BuildCatalogGroups then rebuilds them from the kept list whenever the keyword
 * changes, a group is expanded or the language changes. GroupCatalog filters the apps by keyword,
 * sorts them by name and orders the categories. OpenRow opens an app's detail sheet; when the
 * sheet closes with an asset, it installs that asset on the chosen TV through InstallService and
 * then reloads the installed apps.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using TorvoTor.Catalog;
using TorvoTor.Interfaces;
using TorvoTor.Models;
using TorvoTor.Packaging;
using TorvoTor.Services;
using TorvoTor.Views;

namespace TorvoTor.ViewModels;

/// <summary>The Apps section: the community catalog.</summary>
public partial class MainWindowViewModel
{
    // ----- catalog -----

    /// <summary>How many rows a group shows until "show all".</summary>
    public const int GroupPreviewRows = 4;

    /// <summary>
    /// Stays null until a load succeeds; EnsureReleasesLoadedAsync treats a finished load with a
    /// null catalog as failed and starts a new one.
    /// </summary>
    private IReadOnlyList<CatalogApp>? _catalog;
    /// <summary>
    /// The single load task shared by all callers, so calls made while loading await the same fetch
    /// instead of starting another.
    /// </summary>
    private Task? _catalogLoad;
    /// <summary>
    /// Categories opened with "show all"; nothing here removes them, so an expanded group stays
    /// expanded through keyword and language rebuilds.
    /// </summary>
    private readonly HashSet<string> _expandedGroups = new();

    public ObservableCollection<CatalogGroup> CatalogGroups { get; } = new();

    public int CatalogColumns => 2;

    [ObservableProperty]
    private string keywordFilter = string.Empty;

    [ObservableProperty]
    private bool isCatalogBuilt;

    [ObservableProperty]
    private bool isCatalogIncomplete;

    /// <summary>
    /// Each change to the keyword rebuilds every group from the kept catalog; nothing is fetched
    /// again.
    /// </summary>
    partial void OnKeywordFilterChanged(string value) => BuildCatalogGroups();

    [RelayCommand]
    private void ShowAll(CatalogGroup? group)
    {
        if (group is null) return;
        // Adding a category that is already expanded changes nothing, since the set ignores
        // duplicates, but the groups are still rebuilt.
        _expandedGroups.Add(group.Category);
        BuildCatalogGroups();
    }

    /// <summary>Opens the app's sheet; when it closes with an asset, installs that on the chosen TV.</summary>
    [RelayCommand]
    private async Task OpenRow(CatalogRow? row)
    {
        if (row is null) return;
        var window = new AppDetailWindow(new AppDetailViewModel(row.App, App.Services.GetRequiredService<CatalogService>(), _localization));
        // Without an owner window, or when the sheet closes without an asset, nothing is installed
        // and no message is shown.
        if (DialogService.Owner is not { } owner || await window.ShowDialog<Asset?>(owner) is not { } asset) return;
        var dialogs = App.Services.GetRequiredService<IDialogService>();
        var tv = App.Services.GetRequiredService<TvContext>();
        // The TV is checked before IsBusy is set, so refusing here never leaves the window busy.
        if (!tv.HasTv)
        {
            await dialogs.ShowErrorAsync(L("errorNoTvChosen"));
            return;
        }
        IsBusy = true;
        try
        {
            // Progress<T> delivers its reports later through the captured context, so a late
            // report could overwrite the final message; once ended is set, such reports are
            // ignored.
            var ended = false;
            var result = await App.Services.GetRequiredService<InstallService>()
                .InstallAsync(tv.Ip, row.App, asset, new Progress<string>(s => { if (!ended) StatusText = s; }));
            (ended, StatusText) = (true, result.Message);
            // On failure the message is also shown as an error dialog; on success the installed
            // apps list is reloaded so the new app shows up there.
            if (!result.Success) await dialogs.ShowErrorAsync(result.Message);
            else await InstalledAppsVm.LoadCommand.ExecuteAsync(null);
        }
        finally { IsBusy = false; }
    }

    /// <summary>Loads the catalog once; later calls do nothing unless loading failed.</summary>
    public Task EnsureReleasesLoadedAsync()
    {
        // For example: the first call starts a load, a call made during it returns the same task,
        // a call after a failed load starts a new one, and a call after success returns the
        // finished task.
        if (_catalogLoad is null || (_catalogLoad.IsCompleted && _catalog is null))
            _catalogLoad = LoadCatalogAsync();
        return _catalogLoad;
    }

    private async Task LoadCatalogAsync()
    {
        IsBusy = true;
        try
        {
            // A partial result is still shown; complete only sets the incomplete flag that the
            // sidebar reads.
            var (apps, complete) = await App.Services.GetRequiredService<CatalogService>().GetCatalogAsync();
            _catalog = apps;
            IsCatalogIncomplete = !complete;
            BuildCatalogGroups();
            IsCatalogBuilt = true;
            // The update check starts only after a successful catalog load and is not awaited, so
            // IsBusy clears without waiting for it.
            _ = App.Services.GetRequiredService<UpdateService>().CheckAtStartAsync();
        }
        catch (Exception ex)
        {
            // On failure _catalog keeps its previous value, which is null on a first load, so the
            // next EnsureReleasesLoadedAsync call tries again.
            Trace.WriteLine($"[Catalog] Couldn't load {Helpers.AppSettings.Default.CatalogUrl}: {ex.Message}");
            IsCatalogIncomplete = true;
        }
        finally { IsBusy = false; }
    }

    private void BuildCatalogGroups()
    {
        CatalogGroups.Clear();
        // Before any load _catalog is null and the list stays empty.
        foreach (var apps in GroupCatalog(_catalog ?? [], KeywordFilter))
        {
            // Any non-blank keyword shows every matching row, whether or not the group was
            // expanded.
            var showAll = _expandedGroups.Contains(apps.Key) || !string.IsNullOrWhiteSpace(KeywordFilter);
            var group = new CatalogGroup
            {
                Category = apps.Key,
                Title = AppCategories.DisplayName(apps.Key, L),
                CountText = apps.Count().ToString(),
                HasMore = !showAll && apps.Count() > GroupPreviewRows,
                MoreLabel = L("lblShowAll"),
            };
            // Example: a collapsed group of 7 apps with no keyword gets CountText "7", its first 4
            // rows by name and HasMore true.
            foreach (var app in showAll ? apps : apps.Take(GroupPreviewRows))
                group.Rows.Add(new CatalogRow
                {
                    Name = app.Name, Subtitle = app.Description, IsAdult = app.Adult, IsRoot = app.Root, App = app,
                    TileToken = "Tile" + char.ToUpperInvariant(apps.Key[0]) + apps.Key[1..],
                });
            CatalogGroups.Add(group);
        }
    }

    /// <summary>The apps whose name or description holds the keyword, by category in the shown order
    /// (unknown categories count as "other"), each sorted by name.</summary>
    public static IEnumerable<IGrouping<string, CatalogApp>> GroupCatalog(IEnumerable<CatalogApp> apps, string keyword)
    {
        // After trimming, a whitespace-only keyword has length zero and matches every app, in line
        // with the IsNullOrWhiteSpace check in BuildCatalogGroups.
        keyword = keyword.Trim();
        // Apps are sorted by name before grouping; GroupBy keeps that order inside each group, and
        // the groups then follow their position in AppCategories.Ordered.
        return apps
            .Where(a => keyword.Length == 0 || a.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase)
                        || a.Description.Contains(keyword, StringComparison.OrdinalIgnoreCase))
            .OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)
            .GroupBy(a => AppCategories.Ordered.Contains(a.Category) ? a.Category : "other")
            .OrderBy(g => AppCategories.Ordered.ToList().IndexOf(g.Key));
    }
}
