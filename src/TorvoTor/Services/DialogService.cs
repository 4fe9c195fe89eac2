/*
 * Opens the program's windows and file pickers. If a main window exists, windows open modal over
 * it and the returned task ends when they close. Otherwise they open free-standing and the task is
 * already complete. The file pickers return null when there is no main window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using TorvoTor.Helpers;
using TorvoTor.Interfaces;
using TorvoTor.ViewModels;
using TorvoTor.Views;

namespace TorvoTor.Services;

/// <summary>Opens the program's dialogs, owned by the main window.</summary>
public sealed class DialogService : IDialogService
{
    private readonly ILocalizationService _localization;

    public DialogService(ILocalizationService localization) => _localization = localization;

    /// <summary>
    /// Null when the app is not running with a classic desktop lifetime, or when it has no main
    /// window yet.
    /// </summary>
    public static Window? Owner =>
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

    public Task ShowContributeAppAsync() => Show(new ContributeAppWindow(_localization.GetString));

    public Task ShowLogViewerAsync() =>
        Show(new LogViewerWindow(new LogViewerViewModel(AppSettings.LogsFolder, _localization.GetString, Styles.DesignTheme.Brush)));

    public Task ShowErrorAsync(string message)
    {
        var close = new Button { Content = _localization.GetString("btn_Close"), HorizontalAlignment = HorizontalAlignment.Right };
        var window = new Window
        {
            Title = "TorvoTor", Width = 420, SizeToContent = SizeToContent.Height, Icon = AppIcon.Current,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(20), Spacing = 16,
                Children = { new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap }, close }
            }
        };
        // The handler captures the window created above, so the button closes only this dialog.
        close.Click += (_, _) => window.Close();
        return Show(window);
    }

    public async Task<string?> PickSaveFileAsync(string suggestedName)
    {
        // With no main window there is no storage provider to ask, so the caller gets null as if
        // it had cancelled.
        if (Owner is not { } owner) return null;
        var file = await owner.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions { SuggestedFileName = suggestedName });
        // Null on cancel, and also when the chosen item has no local file-system path.
        return file?.TryGetLocalPath();
    }

    public async Task<string?> PickOpenFileAsync()
    {
        if (Owner is not { } owner) return null;
        var files = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { AllowMultiple = false });
        // A cancelled picker gives an empty list, which yields null.
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    /// <summary>
    /// ShowDialog's task ends when the window closes. Show returns at once, so with no owner,
    /// callers do not wait for the user.
    /// </summary>
    private static Task Show(Window window)
    {
        if (Owner is { } owner) return window.ShowDialog(owner);
        window.Show();
        return Task.CompletedTask;
    }
}
