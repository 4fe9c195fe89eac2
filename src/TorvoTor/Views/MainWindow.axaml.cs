/*
 * Hooks the window's lifecycle to its MainWindowViewModel: initialization and release loading when
 * it opens, another release-loading check on each activation, and key presses passed to the remote
 * view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TorvoTor.ViewModels;

namespace TorvoTor.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();

        Opened += async (_, _) =>
        {
            if (DataContext is MainWindowViewModel vm)
            {
                await vm.InitializeAsync();
                await vm.EnsureReleasesLoadedAsync();
            }
        };

        Activated += async (_, _) =>
        {
            if (DataContext is MainWindowViewModel vm)
            {
                await vm.EnsureReleasesLoadedAsync();
            }
        };

        // Tunnel routing delivers keys here before the focused control sees them; events already
        // handled are skipped.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel, handledEventsToo: false);
    }

    private async void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Keys pass through untouched unless the remote section is active and RemoteVm is
        // non-null.
        if (DataContext is not MainWindowViewModel { IsRemoteSection: true, RemoteVm: { } vm }) return;
        await RemoteView.HandleKeyAsync(vm, e, FocusManager?.GetFocusedElement());
    }
}
