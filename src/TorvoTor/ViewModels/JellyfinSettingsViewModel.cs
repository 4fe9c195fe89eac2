/*
 * Holds the Jellyfin server address: each edit is validated and saved only when the address
 * passes, and validation runs again on language change so the error text is re-localized.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TorvoTor.Helpers;
using TorvoTor.Interfaces;

namespace TorvoTor.ViewModels;

/// <summary>Jellyfin's settings: the server the app connects to; a valid address is kept.</summary>
public partial class JellyfinSettingsViewModel : ViewModelBase
{
    private readonly ILocalizationService _localization;

    public JellyfinSettingsViewModel(ILocalizationService localization)
    {
        _localization = localization;
        // Set on the backing field so construction does not run the change handler or save.
        serverUrl = AppSettings.Default.JellyfinServerUrl;
        localization.LanguageChanged += (_, _) => { OnPropertyChanged(string.Empty); OnServerUrlChanged(ServerUrl); };
    }

    [ObservableProperty] private string serverUrl = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasValidationError))] private string validationError = string.Empty;
    public bool HasValidationError => !string.IsNullOrEmpty(ValidationError);
    public string ServerTitle => _localization.GetString("lblJellyfinServer");
    public string ServerHint => _localization.GetString("hintJellyfinServer");
    public string Watermark => _localization.GetString("watermarkServerUrl");

    partial void OnServerUrlChanged(string value)
    {
        // Shares TizenTube's rule, so an empty address is valid and is saved as empty.
        var error = TizenTubeSettingsViewModel.UrlError(value);
        ValidationError = error is null ? string.Empty : _localization.GetString(error);
        if (error is not null) return;
        // The trimmed form is stored, while the text box keeps what was typed.
        AppSettings.Default.JellyfinServerUrl = value.Trim();
        AppSettings.Default.Save();
    }
}
