using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TorvoTor.ViewModels;

/// <summary>The remote control over the chosen TV's remote-control WebSocket.</summary>
public partial class RemoteViewModel : ViewModelBase
{
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendKeyCommand), nameof(PlayPauseCommand))]
    private bool isConnected;

    [RelayCommand]
    private Task Connect() => Task.CompletedTask;

    [RelayCommand(CanExecute = nameof(IsConnected))]
    private Task SendKey(string? key) => Task.CompletedTask;

    [RelayCommand(CanExecute = nameof(IsConnected))]
    private Task PlayPause() => Task.CompletedTask;
}
