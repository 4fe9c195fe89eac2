using CommunityToolkit.Mvvm.ComponentModel;
using TorvoTor.Interfaces;

namespace TorvoTor.ViewModels;

/// <summary>TizenTube's settings: its own server, checked as it is typed.</summary>
public partial class TizenTubeSettingsViewModel : ViewModelBase
{
    private readonly ILocalizationService _localization;

    public TizenTubeSettingsViewModel(ILocalizationService localization) => _localization = localization;

    [ObservableProperty] private bool isEnabled;
    [ObservableProperty] private string serverUrl = string.Empty;
    [ObservableProperty] private string watermark = string.Empty;
    [ObservableProperty] private string validationError = string.Empty;
    public bool HasValidationError => !string.IsNullOrEmpty(ValidationError);
    public string EnableTitle => _localization.GetString("lblTizenTubeServer");
    public string EnableLabel => _localization.GetString("lblTizenTubeUseOwnServer");
    public string EnableDescription => _localization.GetString("hintTizenTubeOwnServer");
    public string ServerLabel => _localization.GetString("lblServerUrl");
    public string ServerHint => _localization.GetString("hintTizenTubeServerUrl");

    public void RefreshWatermark() { }
}
