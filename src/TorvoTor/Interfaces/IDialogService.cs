namespace TorvoTor.Interfaces;

/// <summary>Opens the program's dialogs over the main window.</summary>
public interface IDialogService
{
    Task ShowContributeAppAsync();

    Task ShowLogViewerAsync();

    Task ShowErrorAsync(string message);

    /// <summary>The path the user picked to save to, or null.</summary>
    Task<string?> PickSaveFileAsync(string suggestedName);

    /// <summary>The file the user picked to open, or null.</summary>
    Task<string?> PickOpenFileAsync();
}
