/*
 * Shows an app's details from a view model, loads its preview once the window opens, and closes
 * with the selected asset as the dialog result.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using TorvoTor.Helpers;
using TorvoTor.ViewModels;
using Avalonia.Input;
using Avalonia.Media;

namespace TorvoTor.Views;

public partial class AppDetailWindow : Window
{
    public AppDetailWindow()
    {
        InitializeComponent();
    }

    public AppDetailWindow(AppDetailViewModel viewModel) : this()
    {
        DataContext = viewModel;
        Opened += async (_, _) => await viewModel.LoadPreviewAsync();
    }

    /// <summary>
    /// The result is null when DataContext isn't an AppDetailViewModel.
    /// </summary>
    private void OnInstallClick(object? sender, RoutedEventArgs e)
        => Close((DataContext as AppDetailViewModel)?.SelectedAsset);
}
