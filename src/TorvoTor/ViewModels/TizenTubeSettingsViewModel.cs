/*
 * Holds TizenTube's own-server switch and its server address, saving each to AppSettings as it
 * changes. The switch is saved unconditionally; the address is validated on every edit by UrlError
 * and only saved when valid, so an invalid entry leaves the last valid address in storage. On
 * language change all labels are re-notified, the validation error is re-localized and the
 * watermark is refreshed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TorvoTor.Helpers;
using TorvoTor.Interfaces;

namespace TorvoTor.ViewModels;

/// <summary>TizenTube's settings: its own server, checked as it is typed; a valid address is kept.</summary>
public partial class TizenTubeSettingsViewModel : ViewModelBase
{
    private readonly ILocalizationService _localization;

    private static AppSettings S => AppSettings.Default;

    public TizenTubeSettingsViewModel(ILocalizationService localization)
    {
        _localization = localization;
        // Backing fields are set directly so loading does not re-save through the change handlers.
        isEnabled = S.TizenTubeEnabled;
        serverUrl = S.TizenTubeServerUrl;
        // Watermark is only filled by RefreshWatermark, here on language change or whenever
        // another caller invokes it.
        localization.LanguageChanged += (_, _) => { OnPropertyChanged(string.Empty); Validate(); RefreshWatermark(); };
    }

    [ObservableProperty] private bool isEnabled;
    [ObservableProperty] private string serverUrl = string.Empty;
    [ObservableProperty] private string watermark = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasValidationError))] private string validationError = string.Empty;
    public bool HasValidationError => !string.IsNullOrEmpty(ValidationError);
    public string EnableTitle => _localization.GetString("lblTizenTubeServer");
    public string EnableLabel => _localization.GetString("lblTizenTubeUseOwnServer");
    public string EnableDescription => _localization.GetString("hintTizenTubeOwnServer");
    public string ServerLabel => _localization.GetString("lblServerUrl");
    public string ServerHint => _localization.GetString("hintTizenTubeServerUrl");

    public void RefreshWatermark() => Watermark = _localization.GetString("watermarkServerUrl");

    partial void OnIsEnabledChanged(bool value)
    {
        S.TizenTubeEnabled = value;
        S.Save();
    }

    partial void OnServerUrlChanged(string value)
    {
        Validate();
        // While an error shows, the previously saved address stays.
        if (HasValidationError) return;
        S.TizenTubeServerUrl = value.Trim();
        S.Save();
    }

    private void Validate() => ValidationError = UrlError(ServerUrl) is { } key ? _localization.GetString(key) : string.Empty;

    /// <summary>The text key of what is wrong with a server address; null when it is empty or a full http(s) address.</summary>
    public static string? UrlError(string? url) =>
        string.IsNullOrWhiteSpace(url) ||
        (Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" && uri.Host.Length > 0)
            ? null : "errServerUrl";
}
