/*
 * Backs the settings pages with the shared AppSettings.Default, writing each edit to it and saving
 * at once. Property setters go through Set or a change handler, which updates the settings object,
 * saves it and raises change notifications so the bound controls refresh. Language and
 * release-channel choices are combo-box selections kept in step with their stored flags, and
 * certificate choices are radio buttons over one stored type string. Backup export writes the
 * whole settings object as JSON. Import validates the file with ReadBackup, swaps the settings in
 * and rebuilds every derived selection from the new values before notifying the UI.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorvoTor.Helpers;
using TorvoTor.Interfaces;

namespace TorvoTor.ViewModels;

/// <summary>The settings pages (Installing, Language, Backup, Advanced) over <see cref="AppSettings"/>:
/// each value is kept as soon as it changes.</summary>
public partial class AppSettingsViewModel : ViewModelBase
{
    private readonly ILocalizationService _localization;
    private readonly IDialogService _dialogs;

    private static AppSettings S => AppSettings.Default;

    public AppSettingsViewModel(ILocalizationService localization, IDialogService dialogs)
    {
        _localization = localization;
        _dialogs = dialogs;
        foreach (var code in localization.Languages)
            Languages.Add(new LanguageOption(code, new System.Globalization.CultureInfo(code).NativeName is var n ? char.ToUpper(n[0]) + n[1..] : code));
        // Assigns the backing field, not the property, so OnSelectedLanguageChanged does not run
        // and nothing is saved or switched during construction.
        selectedLanguage = Languages.FirstOrDefault(l => l.Code == localization.CurrentLanguage);
        BuildReleaseChannels();
        RefreshCertificates();
        // Channel names are localized, so they are rebuilt; an empty property name tells bindings
        // that every property changed, which refreshes all label texts.
        localization.LanguageChanged += (_, _) => { BuildReleaseChannels(); OnPropertyChanged(string.Empty); };
    }

    /// <summary>Raised when a backup was imported: editors show the imported values.</summary>
    public event EventHandler? Imported;

    private string L(string key) => _localization.GetString(key);

    /// <summary>
    /// Writes through the delegate into the shared settings, saves, then notifies under the
    /// caller's property name, so a property setter needs no name of its own.
    /// </summary>
    private void Set<T>(T value, Action<AppSettings, T> set, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        set(S, value);
        S.Save();
        OnPropertyChanged(name);
    }

    // ----- language -----

    public ObservableCollection<LanguageOption> Languages { get; } = new();

    [ObservableProperty]
    private LanguageOption? selectedLanguage;

    /// <summary>
    /// A null selection is ignored.
    /// </summary>
    partial void OnSelectedLanguageChanged(LanguageOption? value)
    {
        if (value is null) return;
        S.Language = value.Code;
        // Only a pick that differs from the system's language turns following off; picking the
        // system's language, or any pick when the system's language has no table, leaves the flag
        // as it was.
        if (SystemLanguage is { } system && value != system) S.FollowSystemLanguage = false;
        S.Save();
        // The flag may have changed here without its own setter running, so its binding is told
        // explicitly.
        OnPropertyChanged(nameof(FollowSystemLanguage));
        _localization.SetLanguage(value.Code);
    }

    /// <summary>On: the system's language when it has a table (from now and at each start); a language picked
    /// by hand turns it off, so that the pick is kept.</summary>
    public bool FollowSystemLanguage
    {
        get => S.FollowSystemLanguage;
        set
        {
            Set(value, (s, v) => s.FollowSystemLanguage = v);
            // Assigning the selection runs OnSelectedLanguageChanged with the system's language,
            // which saves it and keeps the flag on. Turning following off leaves the current
            // language unchanged.
            if (value && SystemLanguage is { } system) SelectedLanguage = system;
        }
    }

    /// <summary>
    /// Null when the system's language has no string table among Languages.
    /// </summary>
    private LanguageOption? SystemLanguage => Languages.FirstOrDefault(l => l.Code == Services.LocalizationService.SystemLanguage);

    public string LanguageLabel => L("lblLanguage");
    public string FollowSystemLanguageLabel => L("lblFollowSystemLanguage");

    // ----- installing -----

    public string CertificateTypeLabel => L("lblCertificateType");
    public string SamsungCertificateText => L("lblSamsungCertificate");
    public string OwnCertificateText => L("lblOwnCertificate");
    public string ForceSamsungLoginLabel => L("lblForceSamsungLogin");
    public string DeletePreviousLabel => L("lblDeletePrevious");
    public string TryOverwriteLabel => L("lblTryOverwrite");
    public string LaunchOnInstallLabel => L("lblLaunchOnInstall");
    public string KeepWgtFileLabel => L("lblKeepWgtFile");

    /// <summary>
    /// The setters ignore false, so the radio button being unchecked never writes; only the one
    /// being checked stores its type.
    /// </summary>
    public bool UseAutomaticCertificate { get => S.CertificateType == "automatic"; set { if (value) SetCertificateType("automatic"); } }
    public bool UseSamsungCertificate { get => S.CertificateType == "samsung"; set { if (value) SetCertificateType("samsung"); } }
    public bool UseOwnCertificate { get => S.CertificateType == "own"; set { if (value) SetCertificateType("own"); } }
    public bool IsOwnCertificateVisible => UseOwnCertificate;

    /// <summary>
    /// Every radio and the visibility flag are notified, because storing one type flips the others.
    /// </summary>
    private void SetCertificateType(string type)
    {
        S.CertificateType = type;
        S.Save();
        OnPropertyChanged(nameof(UseAutomaticCertificate));
        OnPropertyChanged(nameof(UseSamsungCertificate));
        OnPropertyChanged(nameof(UseOwnCertificate));
        OnPropertyChanged(nameof(IsOwnCertificateVisible));
    }

    /// <summary>The .p12 files in the data folder (and its certificates/ folder).</summary>
    public ObservableCollection<CertificateFile> Certificates { get; } = new();

    /// <summary>
    /// The selection is not held here but found from the stored path each time; it is null when
    /// that path is not among the listed files, and assigning null is ignored.
    /// </summary>
    public CertificateFile? SelectedCertificate
    {
        get => Certificates.FirstOrDefault(c => c.Path == S.OwnCertificatePath);
        set { if (value is not null) Set(value.Path, (s, v) => s.OwnCertificatePath = v); }
    }

    /// <summary>
    /// Lists the data folder's .p12 files first, then those of its certificates folder, each folder
    /// sorted by path; a missing folder is skipped.
    /// </summary>
    public void RefreshCertificates()
    {
        Certificates.Clear();
        foreach (var folder in new[] { AppSettings.DataFolder, Path.Combine(AppSettings.DataFolder, "certificates") })
            if (Directory.Exists(folder))
                foreach (var file in Directory.GetFiles(folder, "*.p12").Order())
                    Certificates.Add(new CertificateFile(file, Path.GetFileNameWithoutExtension(file)));
        // The list changed, so the selection is resolved again against the new entries.
        OnPropertyChanged(nameof(SelectedCertificate));
    }

    public string OwnCertificatePassword { get => S.OwnCertificatePassword; set => Set(value ?? string.Empty, (s, v) => s.OwnCertificatePassword = v); }
    public bool ForceSamsungLogin { get => S.ForceSamsungLogin; set => Set(value, (s, v) => s.ForceSamsungLogin = v); }
    public bool DeletePrevious { get => S.DeletePrevious; set => Set(value, (s, v) => s.DeletePrevious = v); }
    public bool TryOverwrite { get => S.TryOverwrite; set => Set(value, (s, v) => s.TryOverwrite = v); }
    public bool LaunchOnInstall { get => S.LaunchOnInstall; set => Set(value, (s, v) => s.LaunchOnInstall = v); }
    public bool KeepWgtFile { get => S.KeepWgtFile; set => Set(value, (s, v) => s.KeepWgtFile = v); }

    // ----- updates -----

    /// <summary>The same choice as the beta release channel.</summary>
    public bool BetaUpdates
    {
        get => S.BetaUpdates;
        // Relies on BuildReleaseChannels having put "stable" at index 0 and "beta" at index 1; the
        // selection handler then stores both ReleaseChannel and BetaUpdates.
        set => SelectedReleaseChannel = ReleaseChannels[value ? 1 : 0];
    }

    // ----- advanced -----

    public string ReleaseChannelLabel => L("lblReleaseChannel");
    public string GitHubTokenLabel => L("lblGitHubToken");
    public string GitHubTokenHint => L("hintGitHubToken");
    public string DuidsLabel => L("lblTvDuids");
    public string DuidsHint => L("hintTvDuids");

    public ObservableCollection<NamedOption> ReleaseChannels { get; } = new();

    [ObservableProperty]
    private NamedOption? selectedReleaseChannel;

    partial void OnSelectedReleaseChannelChanged(NamedOption? value)
    {
        if (value is null) return;
        S.ReleaseChannel = value.Value;
        // BetaUpdates is derived from the channel so the two stored values never disagree after a
        // pick.
        S.BetaUpdates = value.Value == "beta";
        S.Save();
        OnPropertyChanged(nameof(BetaUpdates));
    }

    private void BuildReleaseChannels()
    {
        ReleaseChannels.Clear();
        ReleaseChannels.Add(new NamedOption("stable", L("lblReleaseStable")));
        ReleaseChannels.Add(new NamedOption("beta", L("lblReleaseBeta")));
        // Beta is chosen when either stored value says so; for example ReleaseChannel "stable"
        // with BetaUpdates true selects beta. Once the selection handler runs, it writes both
        // values back to match.
        SelectedReleaseChannel = ReleaseChannels.First(c => c.Value == (S.ReleaseChannel == "beta" || S.BetaUpdates ? "beta" : "stable"));
    }

    /// <summary>
    /// Null is stored as empty, and surrounding whitespace is trimmed before storing.
    /// </summary>
    public string GitHubToken { get => S.GitHubToken; set => Set(value ?? string.Empty, (s, v) => s.GitHubToken = v.Trim()); }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TokenPasswordChar))]
    private bool isTokenVisible;

    /// <summary>
    /// '\0' shows the token as typed; otherwise each character is masked with a bullet.
    /// </summary>
    public char TokenPasswordChar => IsTokenVisible ? '\0' : '•';

    public string TvDuids { get => S.TvDuids; set => Set(value ?? string.Empty, (s, v) => s.TvDuids = v); }

    // ----- backup -----

    [ObservableProperty]
    private string backupStatus = string.Empty;

    public string DataFolderLabel => AppSettings.DataFolder;

    [RelayCommand]
    private async Task ExportBackup()
    {
        var path = await _dialogs.PickSaveFileAsync("torvotor-settings.json");
        // A cancelled dialog does nothing and leaves the status as it was.
        if (path is null) return;
        try
        {
            File.WriteAllText(path, JsonSerializer.Serialize(S, new JsonSerializerOptions { WriteIndented = true }));
            BackupStatus = string.Format(L("statusBackupExported"), path);
        }
        catch (Exception ex)
        {
            Trace.WriteLine("[Backup] Export failed: " + ex);
            BackupStatus = string.Format(L("statusBackupFailed"), ex.Message);
        }
    }

    [RelayCommand]
    private async Task ImportBackup()
    {
        var path = await _dialogs.PickOpenFileAsync();
        if (path is null) return;
        try
        {
            // An invalid backup only sets the status; the current settings stay untouched.
            var settings = ReadBackup(File.ReadAllText(path));
            if (settings is null)
            {
                BackupStatus = L("statusBackupNotValid");
                return;
            }
            // Must come first: every step after it reads the replaced settings through S.
            AppSettings.Replace(settings);
            BuildReleaseChannels();
            // Picks the system's language when following is on and it has a table, else the stored
            // language, else keeps the current pick; the assignment runs the language handler,
            // which saves and switches the UI language.
            SelectedLanguage = (S.FollowSystemLanguage ? SystemLanguage : null) ?? Languages.FirstOrDefault(l => l.Code == S.Language) ?? SelectedLanguage;
            // The stored certificate path may differ, so the list and its selection are rebuilt.
            RefreshCertificates();
            OnPropertyChanged(string.Empty);
            Imported?.Invoke(this, EventArgs.Empty);
            BackupStatus = string.Format(L("statusBackupImported"), path);
        }
        catch (Exception ex)
        {
            Trace.WriteLine("[Backup] Import failed: " + ex);
            BackupStatus = string.Format(L("statusBackupFailed"), ex.Message);
        }
    }

    /// <summary>The settings in a backup file, or null when the text is not one (not a JSON object
    /// holding at least one of the settings' names).</summary>
    public static AppSettings? ReadBackup(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            // Names are the C# property names and compared case-sensitively, so a key in another
            // casing does not count.
            var names = typeof(AppSettings).GetProperties().Select(p => p.Name).ToHashSet();
            // Rejects JSON that holds none of the settings' names; for example "{}" or {"x":1}
            // gives null, while any one known key is enough to deserialize.
            if (!doc.RootElement.EnumerateObject().Any(p => names.Contains(p.Name))) return null;
            return doc.RootElement.Deserialize<AppSettings>();
        }
        catch (JsonException)
        {
            // Text that is not JSON, or whose values do not fit the settings' types, gives null;
            // other exceptions reach the caller.
            return null;
        }
    }

    [RelayCommand]
    private void OpenDataFolder() => OpenFolder(AppSettings.DataFolder);

    [RelayCommand]
    private void OpenLogsFolder() => OpenFolder(AppSettings.LogsFolder);

    private static void OpenFolder(string folder)
    {
        try
        {
            // Creating the folder first lets the shell open it even before anything was written
            // there.
            Directory.CreateDirectory(folder);
            // Shell execution hands the folder path to the operating system's file manager.
            Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[Settings] Couldn't open '{folder}': {ex.Message}");
        }
    }
}
