using TorvoTor.ViewModels;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace TorvoTor.Views;

/// <summary>
/// Code-behind for <see cref="TizenTubeSettingsView"/>. Asks the view model to
/// refresh its watermark once the view has loaded.
/// </summary>
public partial class TizenTubeSettingsView : UserControl
{
    public TizenTubeSettingsView()
    {
        InitializeComponent();
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // Does nothing when DataContext is null or of another type, so the watermark stays
        // unrefreshed.
        if (DataContext is TizenTubeSettingsViewModel vm)
        {
            vm.RefreshWatermark();
        }
    }
}
