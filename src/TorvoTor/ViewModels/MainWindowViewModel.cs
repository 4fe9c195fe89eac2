/*
 * Runs the main window: it holds the settings, remote and installed-apps child view models, the
 * current section with one flag per section, the busy flag and the licence mode. The Pro sections
 * count as visible only while IsProMode is set and the section matches. A language change
 * re-derives the stored texts: the mode label, the TV card and the catalog groups. Several members
 * return fixed values so the window's bindings resolve without a feature behind them. The nested
 * classes are the models that the catalog list and the header bind to.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorvoTor.Helpers;
using TorvoTor.Interfaces;
using TorvoTor.Styles;

namespace TorvoTor.ViewModels;

/// <summary>The main window: the header, the sidebar's sections and the catalog.</summary>
public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// The source of every UI string through L, and the source of the language-change event.
    /// </summary>
    private readonly ILocalizationService _localization;

    public MainWindowViewModel(ILocalizationService localization, SettingsViewModel settings, RemoteViewModel remote,
        InstalledAppsViewModel installedApps)
    {
        _localization = localization;
        SettingsVm = settings;
        RemoteVm = remote;
        InstalledAppsVm = installedApps;
        ShowModeLabel();
        // The mode label, TV texts and group titles are stored as plain strings, so they must be
        // rebuilt when the language changes.
        localization.LanguageChanged += (_, _) =>
        {
            ShowModeLabel();
            ShowTv();
            BuildCatalogGroups();
        };
    }

    private string L(string key) => _localization.GetString(key);

    public string AppName => "TorvoTor";
    public string BrandTitle => "TorvoTor";

    public SettingsViewModel SettingsVm { get; }
    public RemoteViewModel RemoteVm { get; }
    public InstalledAppsViewModel InstalledAppsVm { get; }

    /// <summary>The Watch section shows the remote too: watching is what the remote is for.</summary>
    public RemoteViewModel WatchAppsVm => RemoteVm;

    /// <summary>No file-watch panel in this program.</summary>
    public object? WatchVm => null;

    // ----- sections -----

    public const string AppsSection = "Apps", RemoteSection = "Remote", LauncherSection = "Launcher",
        WatchSection = "Watch", SettingsSection = "Settings", ProSection = "Pro", UpPlusSection = "UpPlus",
        AdbDoctorSection = "AdbDoctor", CloudSuiteSection = "CloudSuite", ApkUploadSection = "ApkUpload";

    /// <summary>
    /// Every derived section flag is named here, so a single section change notifies all of them.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAppsSection), nameof(IsRemoteSection), nameof(IsLauncherSection), nameof(IsWatchSection),
        nameof(IsSettingsSection), nameof(IsProSection), nameof(IsUpPlusSection), nameof(IsAdbDoctorSection),
        nameof(IsCloudSuiteSection), nameof(IsCloudSuiteApkUploadSection), nameof(IsAnyProSection))]
    private string currentSection = AppsSection;

    public bool IsAppsSection => CurrentSection == AppsSection;
    public bool IsRemoteSection => CurrentSection == RemoteSection;
    public bool IsLauncherSection => CurrentSection == LauncherSection;
    public bool IsWatchSection => CurrentSection == WatchSection;
    public bool IsSettingsSection => CurrentSection == SettingsSection;
    /// <summary>
    /// Always false, so the Hosts section never shows.
    /// </summary>
    public bool IsHostsSection => false;
    /// <summary>
    /// Example: with CurrentSection set to "Pro" and IsProMode false, both IsProSection and
    /// IsAnyProSection are false, so no Pro content shows.
    /// </summary>
    public bool IsProSection => IsProMode && CurrentSection == ProSection;
    public bool IsUpPlusSection => IsProMode && CurrentSection == UpPlusSection;
    public bool IsAdbDoctorSection => IsProMode && CurrentSection == AdbDoctorSection;
    public bool IsCloudSuiteSection => IsProMode && CurrentSection == CloudSuiteSection;
    public bool IsCloudSuiteApkUploadSection => IsProMode && CurrentSection == ApkUploadSection;
    public bool IsAnyProSection => IsProSection || IsUpPlusSection || IsAdbDoctorSection || IsCloudSuiteSection || IsCloudSuiteApkUploadSection;

    [ObservableProperty]
    private bool isBusy;

    // ----- mode (the licence server's answer) -----

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBasicMode), nameof(IsAnyProSection))]
    private bool isProMode;

    /// <summary>
    /// In the shown code this is set true only together with IsProMode, and ResetBasicMode clears
    /// both.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBasicMode))]
    private bool isUltimateMode;

    /// <summary>
    /// Since Ultimate comes only with Pro, Basic here amounts to Pro being off.
    /// </summary>
    public bool IsBasicMode => !IsProMode && !IsUltimateMode;

    [ObservableProperty]
    private bool trialNow;

    [ObservableProperty]
    private string licenseLabel = string.Empty;

    /// <summary>
    /// Mirrors IsUltimateMode for the header's switch.
    /// </summary>
    public bool LicenseIsUltimate => IsUltimateMode;

    // ----- account (the Samsung account used for certificates) -----

    public bool CloudAuthAvailable => true;

    public CloudAccountInfo CloudAccount { get; } = new();

    public IImage? CloudAccountAvatar => null;

    [RelayCommand]
    private void OpenAccountSettings()
    {
        // Opens Settings on its Installing page and clears PushedPage so nothing stays pushed over
        // that page.
        CurrentSection = SettingsSection;
        SettingsVm.SelectedPage = SettingsViewModel.Page.Installing;
        SettingsVm.PushedPage = null;
    }

    // ----- the pin sheet (kept hidden, as its XAML has it) -----

    public Geometry? CurrentPinIcon => null;
    public string PinSheetMessage => string.Empty;
    public string CurrentPinKind => string.Empty;

    [RelayCommand]
    private void PinMatch() { }

    [RelayCommand]
    private void DismissPinSheet() { }

    /// <summary>
    /// These panels and pins are fixed to false, so they never open.
    /// </summary>
    public bool IsDownloadPanelVisible => false;
    public bool DownloadPinOpen => false;
    public bool WatchPinOpen => false;

    /// <summary>A category of the catalog with its rows.</summary>
    public partial class CatalogGroup : ObservableObject
    {
        /// <summary>
        /// Category holds the raw key that ShowAll records; Title holds the localized name.
        /// </summary>
        public string Category { get; init; } = string.Empty;
        public string Title { get; init; } = string.Empty;
        public ObservableCollection<CatalogRow> Rows { get; } = new();
        [ObservableProperty] private string countText = string.Empty;
        [ObservableProperty] private string moreLabel = string.Empty;
        [ObservableProperty] private bool hasMore;
        /// <summary>
        /// Not change-notified; BuildCatalogGroups fills Rows before adding the group, so bindings
        /// read the final count.
        /// </summary>
        public bool IsEmpty => Rows.Count == 0;
    }

    /// <summary>One app of the catalog.</summary>
    public sealed class CatalogRow
    {
        public string Name { get; init; } = string.Empty;
        public string Subtitle { get; init; } = string.Empty;
        /// <summary>
        /// Takes the first letter of up to two words, so "video player pro" gives "VP"; an empty
        /// name gives an empty string.
        /// </summary>
        public string Initials => string.Concat(Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => char.ToUpperInvariant(w[0])));
        public string TileToken { get; init; } = "TileOther";
        /// <summary>
        /// The brush is looked up from the token on each read.
        /// </summary>
        public IBrush TileBrush => DesignTheme.Brush(TileToken);
        public bool IsAdult { get; init; }
        public bool IsRoot { get; init; }
        /// <summary>
        /// The catalog entry that OpenRow passes to the detail sheet and the installer.
        /// </summary>
        public TorvoTor.Catalog.CatalogApp App { get; init; } = new();
    }

    /// <summary>The header's dot: the chosen TV found, and connected.</summary>
    public partial class TvStatus : ObservableObject
    {
        /// <summary>
        /// Found means the TV answered its info request; Connected means SDB connected as well.
        /// </summary>
        [ObservableProperty] private bool isFound;
        [ObservableProperty] private bool isConnected;
    }

    /// <summary>The Samsung account used for certificates.</summary>
    public partial class CloudAccountInfo : ObservableObject
    {
        [ObservableProperty] private string email = string.Empty;
        public bool HasAvatar => false;
    }
}
