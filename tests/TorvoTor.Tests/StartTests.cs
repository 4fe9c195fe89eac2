/*
 * Opens the program's main window on the headless platform and clicks the sidebar button tagged
 * Settings. It checks that the view model leaves the apps section and that a visible SettingsView
 * bound to a SettingsViewModel appears.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using TorvoTor.ViewModels;
using TorvoTor.Views;

namespace TorvoTor.Tests;

public class StartTests
{
    [AvaloniaFact]
    public void Main_window_opens_and_the_sidebar_switches_sections()
    {
        var window = App.CreateMainWindow();
        window.Show();
        var vm = Assert.IsType<MainWindowViewModel>(window.DataContext);
        Assert.True(vm.IsAppsSection);

        var sidebar = window.GetVisualDescendants().OfType<SidebarView>().First();
        var settings = sidebar.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Tag, "Settings"));
        // ClickEvent is raised by hand and the section is asserted at once without waiting, so the
        // switch has to happen synchronously inside the click handling.
        settings.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        Assert.True(vm.IsSettingsSection);
        var settingsView = window.GetVisualDescendants().OfType<SettingsView>().First();
        Assert.True(settingsView.IsVisible);
        Assert.IsType<SettingsViewModel>(settingsView.DataContext);
        window.Close();
    }
}
