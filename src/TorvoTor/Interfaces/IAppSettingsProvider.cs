namespace TorvoTor.Interfaces;

/// <summary>An app with settings of its own, shown under Settings > App customization.</summary>
public interface IAppSettingsProvider
{
    int SortOrder { get; }

    string DisplayName { get; }

    /// <summary>The editor's view model; a data template shows its view.</summary>
    object CreateSettingsViewModel();
}
