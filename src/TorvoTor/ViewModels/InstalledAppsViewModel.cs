using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TorvoTor.ViewModels;

/// <summary>The TV's installed apps, grouped (Launcher section).</summary>
public partial class InstalledAppsViewModel : ViewModelBase
{
    public event Action<DebugConsoleViewModel>? OnRequestDebugConsole;

    public ObservableCollection<InstalledAppGroup> Groups { get; } = new();

    [ObservableProperty] private bool isLoading;
    [ObservableProperty] private bool isBusy;

    [RelayCommand]
    private Task Load() => Task.CompletedTask;

    [RelayCommand]
    private Task Launch(InstalledApp? app) => Task.CompletedTask;

    [RelayCommand]
    private Task Stop(InstalledApp? app) => Task.CompletedTask;

    [RelayCommand]
    private Task Uninstall(InstalledApp? app) => Task.CompletedTask;

    [RelayCommand]
    private Task Update(InstalledApp? app) => Task.CompletedTask;

    [RelayCommand]
    private void Debug(InstalledApp? app) { }
}

public sealed class InstalledAppGroup
{
    public string Title { get; init; } = string.Empty;
    public ObservableCollection<InstalledAppViewModel> Apps { get; } = new();
}

public sealed class InstalledAppViewModel
{
    public InstalledApp App { get; init; } = new();
    public IImage? Icon { get; init; }
}

public sealed class InstalledApp
{
    public string Id { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Subtitle { get; init; } = string.Empty;
    public string Detail { get; init; } = string.Empty;
    public bool HasDetail => !string.IsNullOrEmpty(Detail);
    public bool HasIcon { get; init; }
    public bool ShowInitial => !HasIcon;
    public string Initial => string.IsNullOrEmpty(Title) ? "?" : Title[..1].ToUpperInvariant();
    public IBrush AccentBrush => Styles.DesignTheme.Brush("Accent");
    public bool CanUninstall { get; init; }
    public bool HasUpdate { get; init; }
}
