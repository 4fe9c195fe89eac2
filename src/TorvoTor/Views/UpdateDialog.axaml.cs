/*
 * Shows an update check result in a modal window and hands the user's choice back to the caller,
 * keeping all dialog state in a view model. Call Initialize before ShowDialogAsync; while the
 * dialog is open, UpdateProgress and SetDownloading pass download state to the view model.
 */
using System.Threading.Tasks;
using TorvoTor.Helpers;
using TorvoTor.Interfaces;
using TorvoTor.Models;
using TorvoTor.ViewModels;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;

namespace TorvoTor.Views;

public partial class UpdateDialog : Window
{
    public UpdateDialogViewModel ViewModel { get; }

    public UpdateDialog()
    {
        InitializeComponent();

        var localizationService = App.Services.GetRequiredService<ILocalizationService>();
        ViewModel = new UpdateDialogViewModel(localizationService);
        DataContext = ViewModel;
        RequestedThemeVariant = AppSettings.Default.DarkMode
            ? Avalonia.Styling.ThemeVariant.Dark : Avalonia.Styling.ThemeVariant.Light;

        // The view model closes the window by raising RequestClose, which lets the awaited
        // ShowDialog call complete.
        ViewModel.RequestClose += (_, _) => Close();
    }

    public void Initialize(UpdateCheckResult updateInfo) => ViewModel.Initialize(updateInfo);

    public async Task<UpdateDialogChoice> ShowDialogAsync(Window parent)
    {
        await ShowDialog(parent);
        // If no choice was recorded, GetValueOrDefault returns the enum's default value instead of
        // throwing.
        return ViewModel.DialogResult.GetValueOrDefault();
    }

    public void UpdateProgress(int progress, string status) => ViewModel.UpdateDownloadProgress(progress, status);
    public void SetDownloading(bool isDownloading) => ViewModel.IsDownloading = isDownloading;
}
