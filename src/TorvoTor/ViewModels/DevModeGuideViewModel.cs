using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TorvoTor.ViewModels;

/// <summary>The developer-mode guide: the steps to switch the TV's developer mode on with this machine's IP.</summary>
public partial class DevModeGuideViewModel : ViewModelBase
{
    public event Action<bool>? Finished;

    public ObservableCollection<DevModeGuideStepItem> Steps { get; } = new();

    public string Title { get; init; } = string.Empty;
    public string Subtitle { get; init; } = string.Empty;
    public string HintText { get; init; } = string.Empty;
    [ObservableProperty] private bool isReady;
    [ObservableProperty] private bool isChecking;
    [ObservableProperty] private string statusText = string.Empty;
    [ObservableProperty] private string primaryLabel = string.Empty;
    public string SecondaryLabel { get; init; } = string.Empty;
    public bool ShowSecondary => true;

    public Task CheckAsync(bool silent) => Task.CompletedTask;

    [RelayCommand]
    private void Primary() => Finished?.Invoke(true);

    [RelayCommand]
    private void Secondary() => Finished?.Invoke(false);
}

public sealed partial class DevModeGuideStepItem : ObservableObject
{
    public int Num { get; init; }
    public bool IsFirst => Num == 1;
    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string Command { get; init; } = string.Empty;
    public bool CanCopy => !string.IsNullOrEmpty(Command);
    public string CopyLabel { get; init; } = string.Empty;
    public IRelayCommand? CopyCommand { get; init; }
    [ObservableProperty] private bool isCurrent;
    [ObservableProperty] private double alpha = 1;
}
