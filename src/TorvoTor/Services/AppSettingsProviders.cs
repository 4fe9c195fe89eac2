/*
 * Four providers for the App customization section. Each supplies a sort position, a display name
 * and a new settings view model that shares the injected localization service. The first two names
 * are fixed text. The last two are looked up on every read, so they follow a change of language.
 */
using TorvoTor.Interfaces;
using TorvoTor.ViewModels;

namespace TorvoTor.Services;

/// <summary>TizenTube's own settings under App customization.</summary>
public sealed class TizenTubeSettingsProvider(ILocalizationService localization) : IAppSettingsProvider
{
    /// <summary>
    /// The values 0 to 3 across the four providers set their order in the list.
    /// </summary>
    public int SortOrder => 0;
    public string DisplayName => "TizenTube";
    /// <summary>
    /// Each call builds a new view model, so no state carries over between openings.
    /// </summary>
    public object CreateSettingsViewModel() => new TizenTubeSettingsViewModel(localization);
}

/// <summary>Jellyfin's own settings under App customization.</summary>
public sealed class JellyfinSettingsProvider(ILocalizationService localization) : IAppSettingsProvider
{
    public int SortOrder => 1;
    public string DisplayName => "Jellyfin";
    public object CreateSettingsViewModel() => new JellyfinSettingsViewModel(localization);
}

/// <summary>The TV app's channels under App customization.</summary>
public sealed class TvAppSettingsProvider(ILocalizationService localization) : IAppSettingsProvider
{
    public int SortOrder => 2;
    /// <summary>
    /// Looked up again on every read, unlike the fixed names above.
    /// </summary>
    public string DisplayName => localization.GetString("lblTvApp");
    public object CreateSettingsViewModel() => new TvAppSettingsViewModel(localization);
}

/// <summary>Camera PiP's cameras under App customization.</summary>
public sealed class CameraPipSettingsProvider(ILocalizationService localization) : IAppSettingsProvider
{
    public int SortOrder => 3;
    public string DisplayName => localization.GetString("lblCameraPipSettings");
    public object CreateSettingsViewModel() => new CameraPipSettingsViewModel(localization);
}
