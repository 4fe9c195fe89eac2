/*
 * Drives a settings screen with three parts: a sidebar of page rows, an app editor that can be
 * pushed over the selected page, and a list of contribute links. The constructor fills the fixed
 * rows and builds one app row per provider, ordered by SortOrder. It also subscribes to the
 * application model's Imported and PropertyChanged events and to the localization service's
 * LanguageChanged event, and Dispose removes those same three handlers. Visible text is resolved
 * through L each time, so a language change recomputes labels and summaries instead of keeping
 * them from construction.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using TorvoTor.Extensions;
using TorvoTor.Helpers;
using TorvoTor.Interfaces;
using TorvoTor.Styles;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TorvoTor.ViewModels;

public partial class SettingsViewModel : ViewModelBase, IDisposable
{
    private readonly ILocalizationService _localizationService;
    private readonly IDialogService _dialogService;
    /// <summary>
    /// Kept in a field so Dispose can unsubscribe the same delegate instance; a fresh lambda there
    /// would not remove this one.
    /// </summary>
    private readonly EventHandler _imported;
    private readonly System.ComponentModel.PropertyChangedEventHandler _applicationChanged;

    public AppSettingsViewModel Application { get; }

    public AppIconsViewModel AppIcons { get; }

    /// <summary>
    /// True while an app editor covers the selected page; OpenApp sets it, and SelectPage, CloseApp
    /// and a backup import clear it.
    /// </summary>
    public bool HasPushedPage => PushedPage is not null;

    public bool IsInstallingPage => SelectedPage == Page.Installing;

    public bool IsAppCustomizationPage => SelectedPage == Page.AppCustomization;

    public bool IsLanguagePage => SelectedPage == Page.Language;

    public bool IsBackupPage => SelectedPage == Page.Backup;

    public bool IsAdvancedPage => SelectedPage == Page.Advanced;

    /// <summary>
    /// Searches both sidebar lists for the row matching SelectedPage and falls back to an empty
    /// string; Labels are only filled by RefreshRows, so this stays empty until that has run.
    /// </summary>
    public string PageTitle => MainRows.Concat(MoreRows).FirstOrDefault(r => r.Page == SelectedPage)?.Label ?? string.Empty;

    public string VersionText => L("lblVersion") + " " + AppSettings.Default.AppVersion;

    [ObservableProperty]
    private string updateStatus = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CheckForUpdatesCommand))]
    private bool isCheckingForUpdates;

    /// <summary>
    /// Supplied by the owner; while it is null the update command returns without changing
    /// UpdateStatus.
    /// </summary>
    public Func<Task<string>>? CheckForUpdatesHandler { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PrepareCertificateCommand))]
    [NotifyPropertyChangedFor(nameof(PrepareCertificateText))]
    private bool isPreparingCertificate;

    public Func<Task>? PrepareCertificateHandler { get; set; }

    /// <summary>
    /// Switches between two texts while preparation runs; it is re-raised both when the flag
    /// changes and on a language change.
    /// </summary>
    public string PrepareCertificateText => L(IsPreparingCertificate ? "statusReadingTvDuid" : "lblPrepareCertificateNow");

    /// <summary>
    /// Each Lbl property is looked up on every read, so OnLanguageChanged must raise a change for
    /// each one before bindings show the new language.
    /// </summary>
    public string LblSigning => L("lblSigning");

    public string LblEveryInstall => L("lblEveryInstall");

    public string LblPerApp => L("lblPerApp");

    public string LblAllApps => L("lblAllApps");

    public string LblAppCustomizationHint => L("hintAppCustomization");

    public string LblBetaUpdates => L("lblBetaUpdates");

    public string LblCheckForUpdates => L("UpdateCheckNow");

    public ObservableCollection<SettingsRow> MainRows { get; } = new();

    public ObservableCollection<SettingsRow> MoreRows { get; } = new();

    public ObservableCollection<SettingsLinkRow> ContributeRows { get; } = new();

    public ObservableCollection<SettingsAppRow> AppRows { get; } = new();

    /// <summary>
    /// Held apart from AppRows, so BuildAppRows never disposes or replaces it on import.
    /// </summary>
    public SettingsAppRow AppIconsRow { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPushedPage))]
    private SettingsAppRow? pushedPage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsInstallingPage))]
    [NotifyPropertyChangedFor(nameof(IsAppCustomizationPage))]
    [NotifyPropertyChangedFor(nameof(IsLanguagePage))]
    [NotifyPropertyChangedFor(nameof(IsBackupPage))]
    [NotifyPropertyChangedFor(nameof(IsAdvancedPage))]
    [NotifyPropertyChangedFor(nameof(PageTitle))]
    private Page selectedPage;

    public SettingsViewModel(
        AppSettingsViewModel application,
        AppIconsViewModel appIcons,
        System.Collections.Generic.IEnumerable<IAppSettingsProvider> providers,
        ILocalizationService localizationService,
        IDialogService dialogService)
    {
        Application = application;
        AppIcons = appIcons;
        _localizationService = localizationService;
        _dialogService = dialogService;

        MainRows.Add(new SettingsRow(Page.Installing, "lblSettingsInstalling", "summarySettingsInstalling", "Accent", "M12 3v12M7 10l5 5 5-5M4 19h16"));
        MainRows.Add(new SettingsRow(Page.AppCustomization, "lblAppCustomization", "summaryAppCustomization", "TileMedia", "M4 4h6v6H4zM14 4h6v6h-6zM4 14h6v6H4zM14 14h6v6h-6z"));
        MainRows.Add(new SettingsRow(Page.Language, "lblLanguage", null, "TileGames", "M12 3a9 9 0 1 0 0 18a9 9 0 1 0 0-18M3 12h18M12 3c3.5 3.5 3.5 14.5 0 18M12 3c-3.5 3.5-3.5 14.5 0 18"));

        MoreRows.Add(new SettingsRow(Page.Backup, "lblBackupAndDiagnostics", "summaryBackupAndDiagnostics", "TileTools", "M4 8h16v12H4zM3 4h18v4H3zM10 12h4"));
        MoreRows.Add(new SettingsRow(Page.Advanced, "lblAdvanced", "summaryAdvanced", "TileOther", "M8 7l-5 5 5 5M16 7l5 5-5 5"));

        ContributeRows.Add(new SettingsLinkRow("lblContributeCode", "hintContributeCode", "TileOther", "M8 7l-5 5 5 5M16 7l5 5-5 5M14 4l-4 16", "https://github.com/example-org/tv-installer"));
        ContributeRows.Add(new SettingsLinkRow("lblContributeTranslate", "hintContributeTranslate", "TileGames", "M4 5h8M8 3v2M6 5c0 4 3 7 6 8M10 5c0 4-3 7-6 8M13 20l3.5-9 3.5 9M14.2 17h4.6", "https://crowdin.com/project/example-project"));
        ContributeRows.Add(new SettingsLinkRow("lblContributeApp", "hintContributeApp", "TileTools", "M4 4h16v16H4zM12 8v8M8 12h8", "https://github.com/example-org/tv-packages/issues/new?template=contribute-app.yml"));
        ContributeRows.Add(new SettingsLinkRow("lblContributeDiscord", "hintContributeDiscord", "TileMedia", "M4 5h16v11H10l-4 4v-4H4z", "https://discord.gg/example"));
        ContributeRows.Add(new SettingsLinkRow("lblContributeDonate", "hintContributeDonate", "Bad", "M12 20C5 15 3 11 3 8.5a4.5 4.5 0 0 1 9-1.5a4.5 4.5 0 0 1 9 1.5C21 11 19 15 12 20z", "https://ko-fi.com/example"));

        // The sorted list is captured by the Imported handler, so a rebuild after import keeps the
        // same row order.
        var ordered = providers.OrderBy(p => p.SortOrder).ToList();
        BuildAppRows(ordered);
        // PushedPage is cleared before the rebuild because it may point at an editor that
        // BuildAppRows is about to dispose.
        Application.Imported += _imported = (_, _) => { PushedPage = null; BuildAppRows(ordered); AppIcons.Refresh(); };

        // The label is passed as a delegate, so it is read when the row asks for it and not fixed
        // here.
        AppIconsRow = new SettingsAppRow(() => AppIcons.LblAppIcons, appIcons);

        // Must come after AppIconsRow is assigned, since RefreshRows calls RefreshDisplayName on
        // it.
        RefreshRows();
        Application.PropertyChanged += _applicationChanged = (_, e) =>
        {
            // Only SelectedLanguage matters here because it feeds the Language row's summary.
            if (e.PropertyName == nameof(AppSettingsViewModel.SelectedLanguage))
                RefreshRows();
        };
        _localizationService.LanguageChanged += OnLanguageChanged;
    }

    private string L(string key) => _localizationService.GetString(key);

    /// <summary>One row per app with settings; built again after a backup import so each editor shows the imported values.</summary>
    private void BuildAppRows(System.Collections.Generic.List<IAppSettingsProvider> providers)
    {
        // Old editors that implement IDisposable are disposed before their rows are dropped.
        foreach (var row in AppRows) (row.Editor as IDisposable)?.Dispose();
        AppRows.Clear();
        foreach (var provider in providers)
            AppRows.Add(new SettingsAppRow(() => provider.DisplayName, provider.CreateSettingsViewModel()));
    }

    partial void OnSelectedPageChanged(Page value)
    {
        // Certificates are reloaded every time the Installing page is entered.
        if (value == Page.Installing) Application.RefreshCertificates();
        foreach (var row in MainRows.Concat(MoreRows))
            row.IsSelected = row.Page == value;
    }

    [RelayCommand]
    private void SelectPage(SettingsRow? row)
    {
        if (row is null) return;

        // Choosing a sidebar page also leaves any open app editor.
        PushedPage = null;
        SelectedPage = row.Page;
    }

    [RelayCommand]
    private void OpenApp(SettingsAppRow? row) => PushedPage = row;

    [RelayCommand]
    private void OpenLink(string? url)
    {
        if (string.IsNullOrEmpty(url)) return;

        // This one link opens an in-app dialog instead of a browser. The match is exact string
        // equality with the URL given in ContributeRows, so both strings must change together.
        if (url == "https://github.com/example-org/tv-packages/issues/new?template=contribute-app.yml"){
            _dialogService.ShowContributeAppAsync();
            return;
        }
        try
        {
            // With UseShellExecute, the OS opens the URL with its default handler; any failure is
            // written to Trace and swallowed, so the command never throws.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"Failed to open URL '{url}': {ex}");
        }
    }

    [RelayCommand]
    private void CloseApp() => PushedPage = null;

    [RelayCommand(CanExecute = nameof(CanCheckForUpdates))]
    private async Task CheckForUpdates()
    {
        if (CheckForUpdatesHandler is null) return;
        IsCheckingForUpdates = true;
        // A checking message is shown while awaiting, then replaced by the string the handler
        // returns.
        UpdateStatus = "UpdateChecking".Localized();
        // The finally block re-enables the command even if the handler throws; the exception still
        // propagates and UpdateStatus keeps the checking text.
        try { UpdateStatus = await CheckForUpdatesHandler(); }
        finally { IsCheckingForUpdates = false; }
    }

    /// <summary>
    /// Re-evaluated through NotifyCanExecuteChangedFor whenever IsCheckingForUpdates changes, so
    /// the command is disabled during a check.
    /// </summary>
    private bool CanCheckForUpdates() => !IsCheckingForUpdates;

    [RelayCommand(CanExecute = nameof(CanPrepareCertificate))]
    private async Task PrepareCertificate()
    {
        if (PrepareCertificateHandler is null) return;
        IsPreparingCertificate = true;
        // Same guard pattern as the update check: the flag disables the command and switches
        // PrepareCertificateText until the handler finishes or throws.
        try { await PrepareCertificateHandler(); }
        finally { IsPreparingCertificate = false; }
    }

    private bool CanPrepareCertificate() => !IsPreparingCertificate;

    [RelayCommand]
    private Task ViewLog() => _dialogService.ShowLogViewerAsync();

    private void RefreshRows()
    {
        foreach (var row in MainRows.Concat(MoreRows))
        {
            row.Label = L(row.LabelKey);
            // The Language row shows the current language's display name instead of a localized
            // summary; rows with no SummaryKey get an empty summary.
            row.Summary = row.Page == Page.Language
                ? Application.SelectedLanguage?.DisplayName ?? string.Empty
                : row.SummaryKey is null ? string.Empty : L(row.SummaryKey);
            // Selection is reapplied here because the change hook does not run for the initial
            // page.
            row.IsSelected = row.Page == SelectedPage;
        }

        foreach (var row in ContributeRows)
        {
            row.Label = L(row.LabelKey);
            row.Summary = L(row.SummaryKey);
        }

        foreach (var row in AppRows)
            row.RefreshDisplayName();

        AppIconsRow.RefreshDisplayName();

        // PageTitle reads the Labels just rewritten, so its change must be raised after them.
        OnPropertyChanged(nameof(PageTitle));
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        RefreshRows();
        OnPropertyChanged(nameof(LblSigning));
        OnPropertyChanged(nameof(LblEveryInstall));
        OnPropertyChanged(nameof(LblPerApp));
        OnPropertyChanged(nameof(LblAllApps));
        OnPropertyChanged(nameof(LblAppCustomizationHint));
        OnPropertyChanged(nameof(LblBetaUpdates));
        OnPropertyChanged(nameof(LblCheckForUpdates));
        OnPropertyChanged(nameof(PrepareCertificateText));
    }

    public void Dispose()
    {
        _localizationService.LanguageChanged -= OnLanguageChanged;
        Application.Imported -= _imported;
        Application.PropertyChanged -= _applicationChanged;
        // Disposes the editors still held, mirroring the cleanup BuildAppRows does before a
        // rebuild.
        foreach (var row in AppRows) (row.Editor as IDisposable)?.Dispose();
    }

    /// <summary>
    /// Installing is the default value of SelectedPage.
    /// </summary>
    public enum Page
    {
        Installing,
        AppCustomization,
        Language,
        Backup,
        Advanced
    }
}

public partial class SettingsRow : ObservableObject
{
    public SettingsViewModel.Page Page { get; }
    public string LabelKey { get; }
    public string? SummaryKey { get; }
    public string TileToken { get; }
    public string? IconData { get; }
    /// <summary>
    /// The brush is looked up from the theme by token on every read.
    /// </summary>
    public IBrush TileBrush => DesignTheme.Brush(TileToken);

    [ObservableProperty]
    private string label = string.Empty;

    [ObservableProperty]
    private string summary = string.Empty;

    [ObservableProperty]
    private bool isSelected;

    /// <summary>
    /// Label and Summary stay empty until the owning view model's RefreshRows fills them from the
    /// keys.
    /// </summary>
    public SettingsRow(SettingsViewModel.Page page, string labelKey, string? summaryKey, string tileToken, string? iconData)
    {
        Page = page;
        LabelKey = labelKey;
        SummaryKey = summaryKey;
        TileToken = tileToken;
        IconData = iconData;
    }
}
