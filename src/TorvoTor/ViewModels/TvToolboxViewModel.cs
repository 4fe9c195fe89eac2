using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorvoTor.Models;

namespace TorvoTor.ViewModels;

/// <summary>The TV toolbox: the TV's apps, its system apps and agent apps, each started from here.</summary>
public partial class TvToolboxViewModel : ViewModelBase
{
    public TvToolboxViewModel(string ip) => Ip = ip;

    public string Ip { get; }

    public ObservableCollection<ToolboxItem> Apps { get; } = new();
    public ObservableCollection<ToolboxItem> SystemApps { get; } = new();
    public ObservableCollection<ToolboxItem> AgentApps { get; } = new();

    [ObservableProperty] private string statusText = string.Empty;

    public Task LoadAsync() => Task.CompletedTask;

    [RelayCommand] private Task LaunchApp(ToolboxItem? item) => Task.CompletedTask;
    [RelayCommand] private Task LaunchSystemApp(ToolboxItem? item) => Task.CompletedTask;
    [RelayCommand] private Task LaunchAgentApp(ToolboxItem? item) => Task.CompletedTask;
    [RelayCommand] private Task LaunchAgentAppControl(ToolboxItem? item) => Task.CompletedTask;
}
