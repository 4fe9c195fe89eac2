/*
 * Shows a device-info window whose view model can close it, and loads the model's data once the
 * window opens.
 */
using TorvoTor.ViewModels;
using Avalonia.Controls;

namespace TorvoTor.Views;

public partial class DeviceInfoWindow : Window
{
    public DeviceInfoWindow(DeviceInfoViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.OnRequestClose += Close;
        // Loading waits until the window is shown, not when it is constructed.
        Opened += async (_, _) => await vm.LoadCommand.ExecuteAsync(null);
    }

    // For XAML
    public DeviceInfoWindow()
    {
        InitializeComponent();
    }
}
