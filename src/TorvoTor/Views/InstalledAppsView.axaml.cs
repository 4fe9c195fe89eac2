/*
 * Connects the view to an InstalledAppsViewModel once both a data context and a visual root exist,
 * runs its load command, and opens console windows on request.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;
using TorvoTor.ViewModels;

namespace TorvoTor.Views;

public partial class InstalledAppsView : UserControl
{
    private InstalledAppsViewModel? _loaded;

    public InstalledAppsView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => Hook();
        AttachedToVisualTree += (_, _) => Hook();
    }

    private async void Hook()
    {
        // Either event may fire first, so this waits for both; the reference check stops a repeat
        // firing from reloading the same view model.
        if (DataContext is not InstalledAppsViewModel vm || ReferenceEquals(vm, _loaded) ||
            VisualRoot is null) return;
        if (_loaded is not null) _loaded.OnRequestDebugConsole -= OpenConsole;
        _loaded = vm;
        vm.OnRequestDebugConsole += OpenConsole;
        await vm.LoadCommand.ExecuteAsync(null);
    }

    // Open the diagnostic console as its own window, owned by the window hosting this view.
    private void OpenConsole(DebugConsoleViewModel console)
    {
        if (TopLevel.GetTopLevel(this) is Window owner) new DebugConsoleWindow(console).Show(owner);
    }

    private void OnMoreClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The flyout comes from the clicked control's parent but is placed at the clicked control.
        if (sender is Control c && c.Parent is Control p)
            p.ContextFlyout?.ShowAt(c);
    }
}
