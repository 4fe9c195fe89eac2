using TorvoTor.Interfaces;

namespace TorvoTor.ViewModels;

/// <summary>App icons: the icon every installed app gets ("All apps").</summary>
public partial class AppIconsViewModel : ViewModelBase
{
    private readonly ILocalizationService _localization;

    public AppIconsViewModel(ILocalizationService localization) => _localization = localization;

    public string LblAppIcons => _localization.GetString("lblAppIcons");
}
