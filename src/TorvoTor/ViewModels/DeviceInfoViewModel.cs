using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorvoTor.Models;

namespace TorvoTor.ViewModels;

/// <summary>TV information: rows read from the TV.</summary>
public partial class DeviceInfoViewModel : ViewModelBase
{
    public event Action? OnRequestClose;

    public ObservableCollection<DeviceInfoRow> Rows { get; } = new();

    [ObservableProperty] private string subtitle = string.Empty;
    [ObservableProperty] private bool isLoading;

    [RelayCommand]
    private Task Load() => Task.CompletedTask;

    [RelayCommand]
    private void Close() => OnRequestClose?.Invoke();
}
