using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorvoTor.Diagnostics;

namespace TorvoTor.ViewModels;

/// <summary>The debug console over an app's DevTools targets on the TV.</summary>
public partial class DebugConsoleViewModel : ViewModelBase
{
    public event Action? OnRequestClose;

    /// <summary>The console for one app on the TV; its DevTools port is what <c>sdb ... shell 0 debug APPID</c> printed.</summary>
    public DebugConsoleViewModel(string tvIp, string appId, int devToolsPort)
    {
        TvIp = tvIp;
        AppId = appId;
        DevToolsPort = devToolsPort;
    }

    public string TvIp { get; }
    public string AppId { get; }
    public int DevToolsPort { get; }

    public string Title => AppId;
    public ObservableCollection<ConsoleRowViewModel> Rows { get; } = new();
    public ObservableCollection<DevToolsTarget> Targets { get; } = new();
    public ObservableCollection<string> AvailableServiceIds { get; } = new();

    [ObservableProperty] private DevToolsTarget? selectedTarget;
    [ObservableProperty] private string attachmentState = string.Empty;
    [ObservableProperty] private IBrush? attachHeaderBackground;
    [ObservableProperty] private string targetsEmptyMessage = string.Empty;
    [ObservableProperty] private bool networkDomainEnabled;
    [ObservableProperty] private string expression = string.Empty;
    [ObservableProperty] private bool isAttached;
    [ObservableProperty] private bool isDetached = true;
    [ObservableProperty] private bool isLoading;
    [ObservableProperty] private string serviceLogId = string.Empty;
    [ObservableProperty] private bool serviceLogActive;
    [ObservableProperty] private string serviceEndpointPort = string.Empty;
    [ObservableProperty] private string serviceEndpointPath = string.Empty;

    public bool HasRows => Rows.Count > 0;
    public bool HasTargets => Targets.Count > 0;
    public bool CanOpenInBrowser => SelectedTarget is not null;
    public bool ServiceLogInactive => !ServiceLogActive;
    public bool CanAttachService => !string.IsNullOrWhiteSpace(ServiceLogId);
    public bool CanQueryEndpoint => !string.IsNullOrWhiteSpace(ServiceEndpointPort);

    public Task AttachAsync() => Task.CompletedTask;

    public Task DetachAsync()
    {
        IsDetached = true;
        return Task.CompletedTask;
    }

    [RelayCommand] private Task Evaluate() => Task.CompletedTask;
    [RelayCommand] private void CopyWsUrl() { }
    [RelayCommand] private void ClosePage() => OnRequestClose?.Invoke();
    [RelayCommand] private void ClearLog() => Rows.Clear();
    [RelayCommand] private Task CopyLog(Control? root) => Task.CompletedTask;
    [RelayCommand] private Task SaveLog(Control? root) => Task.CompletedTask;
    [RelayCommand] private Task AttachService() => Task.CompletedTask;
    [RelayCommand] private Task DetachService() => Task.CompletedTask;
    [RelayCommand] private Task QuerySelectedService() => Task.CompletedTask;
}

/// <summary>One row of the console.</summary>
public sealed class ConsoleRowViewModel
{
    public string KindAndLevel { get; init; } = string.Empty;
    public string MethodOrSource { get; init; } = string.Empty;
    public bool HasMethod => !string.IsNullOrEmpty(MethodOrSource);
    public string Body { get; init; } = string.Empty;
    public IBrush? BodyForeground { get; init; }
    public string Meta { get; init; } = string.Empty;
    public bool HasMeta => !string.IsNullOrEmpty(Meta);
}
