/*
 * View model for an app's detail sheet. Its texts are fixed at construction from the CatalogApp
 * and the language in use at that moment. LoadPreviewAsync fetches the screenshot and the release
 * assets at the same time, and each task logs its own failures. The full asset list is kept apart,
 * and Assets shows the .wgt files or everything, depending on ShowAllAssets, keeping the selection
 * when it stays visible. Favourites and auto-update are stored as lists of app names in
 * AppSettings and saved as soon as they change.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorvoTor.Catalog;
using TorvoTor.Helpers;
using TorvoTor.Interfaces;
using TorvoTor.Models;

namespace TorvoTor.ViewModels;

/// <summary>An app's detail sheet: what it is, its release's assets, install.</summary>
public partial class AppDetailViewModel : ViewModelBase
{
    private readonly CatalogApp _app;
    private readonly CatalogService _catalog;
    private readonly Func<string, string> _l;
    /// <summary>
    /// Empty until LoadAssetsAsync succeeds; RefreshAssets always filters from this list.
    /// </summary>
    private IReadOnlyList<Asset> _allAssets = [];

    public AppDetailViewModel(CatalogApp app, CatalogService catalog, ILocalizationService localization)
    {
        _app = app;
        _catalog = catalog;
        _l = localization.GetString;
        Name = app.Name;
        Description = app.Description;
        // Only non-empty parts are joined: notes "Fork" and license "MIT" become "Fork · "
        // followed by the lblLicense text and ": MIT".
        Subtitle = string.Join(" · ", new[] { app.Notes, string.IsNullOrEmpty(app.License) ? "" : _l("lblLicense") + ": " + app.License }
            .Where(s => s.Length > 0));
        Developer = app.Developer;
        if (!string.IsNullOrEmpty(app.Repo)) SourceUri = new Uri($"https://github.com/{app.Repo}");
        SourceLabel = _l("lblSourceCode");
        IsAdult = app.Adult;
        IsRoot = app.Root;
        WarningTitle = _l("lblCaution");
        // Empty when the app is neither adult nor root, which matches HasWarning being false.
        WarningText = string.Join(" ", new[] { IsAdult ? _l("warnAdultApp") : "", IsRoot ? _l("warnRootApp") : "" }.Where(s => s.Length > 0));
        // This assignment runs OnAutoUpdateChanged, which returns early because the value already
        // matches the list, so nothing is saved.
        AutoUpdate = AppSettings.Default.AutoUpdateApps.Contains(Name);
        AutoUpdateLabel = _l("lblAutoUpdate");
        AutoUpdateHint = _l("hintAutoUpdate");
        AssetsHeader = _l("lblAssets");
        ShowAllLabel = _l("lblShowAllFiles");
        InstallLabel = _l("lblInstall");
        RefreshFavorite();
    }

    public string Name { get; }
    public string Subtitle { get; }
    public string Description { get; }
    public bool HasDescription => !string.IsNullOrEmpty(Description);
    public string Developer { get; }
    public bool HasSource => SourceUri is not null;
    public Uri? SourceUri { get; }
    public string SourceLabel { get; }
    public bool IsAdult { get; }
    public bool IsRoot { get; }
    public bool HasWarning => IsAdult || IsRoot;
    public string WarningTitle { get; }
    public string WarningText { get; }
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasScreenshot))] private Bitmap? screenshot;
    public bool HasScreenshot => Screenshot is not null;
    [ObservableProperty] private string favoriteGlyph = "☆";
    [ObservableProperty] private string favoriteTooltip = string.Empty;
    [ObservableProperty] private bool autoUpdate;
    public string AutoUpdateLabel { get; }
    public string AutoUpdateHint { get; }
    public string AssetsHeader { get; }
    [ObservableProperty] private string assetCountText = string.Empty;
    /// <summary>"Show all" would show more than the .wgt packages.</summary>
    [ObservableProperty] private bool hasMultipleAssets;
    public string ShowAllLabel { get; }
    [ObservableProperty] private bool showAllAssets;
    public ObservableCollection<Asset> Assets { get; } = new();
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanInstall))] private Asset? selectedAsset;
    public bool CanInstall => SelectedAsset is not null;
    public string InstallLabel { get; }

    /// <summary>
    /// Read from the settings on each access, so it reflects the last toggle.
    /// </summary>
    private bool IsFavorite => AppSettings.Default.Favorites.Contains(Name);

    /// <summary>Loads the screenshot and the newest release's assets.</summary>
    public Task LoadPreviewAsync() => Task.WhenAll(LoadScreenshotAsync(), LoadAssetsAsync());

    private async Task LoadScreenshotAsync()
    {
        // Without a screenshot URL, HasScreenshot stays false.
        if (string.IsNullOrEmpty(_app.Screenshot)) return;
        try
        {
            // The whole image is downloaded before decoding. On failure the error is logged and
            // the screenshot stays null.
            Screenshot = new Bitmap(new MemoryStream(await CatalogService.Http.GetByteArrayAsync(_app.Screenshot)));
        }
        catch (Exception ex) { Trace.WriteLine($"[Catalog] Screenshot of {Name}: {ex.Message}"); }
    }

    private async Task LoadAssetsAsync()
    {
        try
        {
            _allAssets = await _catalog.GetAssetsAsync(_app);
            // True when some assets are not .wgt files: three assets with one .wgt gives true.
            HasMultipleAssets = _allAssets.Count > VisibleAssets(_allAssets, false).Count();
            RefreshAssets();
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[Catalog] Releases of {_app.Repo}: {ex.Message}");
            // The error replaces the count line, and Assets stays empty.
            AssetCountText = _l("errorReleasesLoad");
        }
    }

    /// <summary>The assets listed: the .wgt packages, or every asset when "show all" is on.</summary>
    public static IEnumerable<Asset> VisibleAssets(IEnumerable<Asset> assets, bool showAll) =>
        showAll ? assets : assets.Where(a => a.Name.EndsWith(".wgt", StringComparison.OrdinalIgnoreCase));

    partial void OnShowAllAssetsChanged(bool value) => RefreshAssets();

    private void RefreshAssets()
    {
        // A selection that drops out of view is cleared. For example, a .zip selected while
        // show-all is on becomes null when show-all is turned off, and CanInstall turns false.
        var chosen = SelectedAsset;
        Assets.Clear();
        foreach (var asset in VisibleAssets(_allAssets, ShowAllAssets)) Assets.Add(asset);
        SelectedAsset = chosen is not null && Assets.Contains(chosen) ? chosen : null;
        AssetCountText = string.Format(_l("lblAssetCount"), Assets.Count);
    }

    partial void OnAutoUpdateChanged(bool value)
    {
        var list = AppSettings.Default.AutoUpdateApps;
        // Nothing happens when the list already agrees, which avoids duplicate names and needless
        // saves.
        if (value == list.Contains(Name)) return;
        if (value) list.Add(Name); else list.Remove(Name);
        AppSettings.Default.Save();
    }

    [RelayCommand]
    private void ToggleFavorite()
    {
        // Remove returns false when the name was absent, so one line toggles the favourite either
        // way.
        if (!AppSettings.Default.Favorites.Remove(Name)) AppSettings.Default.Favorites.Add(Name);
        AppSettings.Default.Save();
        RefreshFavorite();
    }

    private void RefreshFavorite()
    {
        FavoriteGlyph = IsFavorite ? "★" : "☆";
        FavoriteTooltip = _l(IsFavorite ? "lblFavoriteRemove" : "lblFavoriteAdd");
    }
}
