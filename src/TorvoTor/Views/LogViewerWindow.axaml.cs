/*
 * Hosts the log viewer window, which binds to a LogViewerViewModel and leaves log content to it. A
 * two-second timer, started when the window opens and stopped when it closes, calls the model's
 * Follow on each tick. Copy puts the model's ShownText on the clipboard, then calls MarkCopied.
 * Save As copies the selected file's bytes to a picked target and reports failures through trace
 * output and the dialog service. The folder button runs a command on the settings view model taken
 * from the service provider.
 */
using TorvoTor.Extensions;
using TorvoTor.Helpers;
using TorvoTor.Interfaces;
using TorvoTor.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Diagnostics;
using System.IO;

namespace TorvoTor.Views;

/// <summary>Viewer over the app's log files: pick a stream, search, copy,
/// export, and hop to the log folder. Follows the live file while it's open.</summary>
public partial class LogViewerWindow : Window
{
    /// <summary>
    /// The timer is wired up only by the model constructor, so a window built through the
    /// parameterless path never ticks.
    /// </summary>
    private readonly DispatcherTimer _follow = new() { Interval = TimeSpan.FromSeconds(2) };

    /// <summary>Parameterless ctor for the XAML loader; runtime goes through the VM one.</summary>
    public LogViewerWindow() => InitializeComponent();

    public LogViewerWindow(LogViewerViewModel model) : this()
    {
        DataContext = model;
        _follow.Tick += (_, _) => model.Follow();
        Opened += (_, _) => _follow.Start();
        Closed += (_, _) => _follow.Stop();
    }

    private LogViewerViewModel? Model => DataContext as LogViewerViewModel;

    private void OnOpenFolderClick(object? sender, RoutedEventArgs e) =>
        App.Services.GetRequiredService<AppSettingsViewModel>().OpenLogsFolderCommand.Execute(null);

    private async void OnCopyClick(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        // A missing model or a missing clipboard for this top level ends the click silently.
        if (model is null || Clipboard is null) return;
        await Clipboard.SetTextAsync(model.ShownText);
        model.MarkCopied();
    }

    private async void OnSaveAsClick(object? sender, RoutedEventArgs e)
    {
        var source = Model?.SelectedPath;
        // The picker is not shown when no file is selected or the file is gone from disk.
        if (source is null || !File.Exists(source)) return;

        var target = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = Path.GetFileName(source),
            DefaultExtension = "log"
        });
        // A null result means the picker was cancelled.
        if (target is null) return;

        try
        {
            // Sharing read, write and delete lets the copy run while another handle keeps the file
            // open for writing or deletion.
            await using Stream input = new FileStream(source, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            await using Stream output = await target.OpenWriteAsync();
            await input.CopyToAsync(output);
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[Log] Couldn't save the log: {ex}");
            await App.Services.GetRequiredService<IDialogService>()
                .ShowErrorAsync(string.Format("statusLogSaveFailed".Localized(), ex.Message));
        }
    }
}
