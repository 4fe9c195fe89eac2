/*
 * Holds what the update dialog shows and how it was closed. The host fills it once through
 * Initialize with an UpdateCheckResult, then may push download progress through
 * UpdateDownloadProgress. The three commands all go through Finish, which records the chosen
 * UpdateDialogChoice in DialogResult and then raises RequestClose so the view can close. Labels
 * and button texts are read from the localization service on each get and do not raise change
 * notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorvoTor.Interfaces;
using TorvoTor.Models;

namespace TorvoTor.ViewModels;

/// <summary>The update dialog: this version, the newest release and its notes.</summary>
public partial class UpdateDialogViewModel : ViewModelBase
{
    private readonly ILocalizationService _localization;

    /// <summary>
    /// The localization service is kept for the label getters, which look up their text again on
    /// every read.
    /// </summary>
    public UpdateDialogViewModel(ILocalizationService localization) => _localization = localization;

    /// <summary>
    /// Raised only by Finish, after DialogResult has been set, so a handler that closes the window
    /// can already read the choice.
    /// </summary>
    public event EventHandler? RequestClose;

    /// <summary>
    /// Stays null until one of the three commands runs, so null means the dialog was closed some
    /// other way.
    /// </summary>
    public UpdateDialogChoice? DialogResult { get; private set; }

    public string Title => _localization.GetString("UpdateAvailableTitle");
    [ObservableProperty] private string currentVersion = string.Empty;
    [ObservableProperty] private string newVersion = string.Empty;
    [ObservableProperty] private string releaseNotes = string.Empty;
    [ObservableProperty] private string releaseInfo = string.Empty;
    [ObservableProperty] private bool isDownloading;
    [ObservableProperty] private int downloadProgress;
    [ObservableProperty] private string downloadStatus = string.Empty;
    public string CurrentVersionLabel => _localization.GetString("UpdateCurrentVersion");
    public string NewVersionLabel => _localization.GetString("UpdateNewVersion");
    public string ReleaseNotesLabel => _localization.GetString("UpdateReleaseNotes");
    public string DownloadAndInstallText => _localization.GetString("UpdateDownloadAndInstall");
    public string OpenReleasePageText => _localization.GetString("UpdateOpenReleasePage");
    public string RemindLaterText => _localization.GetString("UpdateRemindLater");
    public string UpdateHint => _localization.GetString("UpdateHint");
    /// <summary>
    /// Changing this also raises PropertyChanged for ShowAutoDownloadUnavailable, because that
    /// property is computed from it and has no backing field of its own.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ShowAutoDownloadUnavailable))] private bool canAutoDownload;
    public bool CanStartDownload => !IsDownloading;
    public bool ShowAutoDownloadUnavailable => !CanAutoDownload;
    public bool ShowUpdateHint => true;

    public void Initialize(UpdateCheckResult info)
    {
        CurrentVersion = info.CurrentVersion;
        NewVersion = info.LatestVersion;
        ReleaseNotes = info.ReleaseNotes;
        // A release without a download URL (null) sets CanAutoDownload to false, which in turn
        // makes ShowAutoDownloadUnavailable true.
        CanAutoDownload = info.DownloadUrl is not null;
    }

    /// <summary>
    /// Both values are stored exactly as given, with no range check, so the caller decides what
    /// scale progress uses and what the status text says.
    /// </summary>
    public void UpdateDownloadProgress(int progress, string status)
    {
        DownloadProgress = progress;
        DownloadStatus = status;
    }

    private void Finish(UpdateDialogChoice choice)
    {
        // The result is set before the event is raised. If the order were swapped, a handler would
        // see the previous value, or null.
        DialogResult = choice;
        RequestClose?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The toolkit generates DownloadAndInstallCommand, OpenReleasePageCommand and
    /// RemindLaterCommand from these methods, each of which only records its choice and asks for
    /// the dialog to close.
    /// </summary>
    [RelayCommand] private void DownloadAndInstall() => Finish(UpdateDialogChoice.Download);
    [RelayCommand] private void OpenReleasePage() => Finish(UpdateDialogChoice.OpenReleasePage);
    [RelayCommand] private void RemindLater() => Finish(UpdateDialogChoice.RemindLater);
}
