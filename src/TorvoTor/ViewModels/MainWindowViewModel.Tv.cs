using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace TorvoTor.ViewModels;

/// <summary>The chosen TV (the header and the sidebar's TV card) and the mode the licence server grants.</summary>
public partial class MainWindowViewModel
{
    // ----- the chosen TV -----

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMcTv))]
    private string mcTvDeviceModel = string.Empty;

    public bool HasMcTv => !string.IsNullOrEmpty(McTvDeviceModel);

    public TvStatus TvMicroG { get; } = new();

    [ObservableProperty]
    private string tvName = string.Empty;

    [ObservableProperty]
    private string tvSubtitle = string.Empty;

    [ObservableProperty]
    private string statusText = string.Empty;

    /// <summary>Called once the window has opened.</summary>
    public Task InitializeAsync() => Task.CompletedTask;

    [RelayCommand]
    private Task ChooseTv() => Task.CompletedTask;

    [RelayCommand]
    private Task ShowDeviceInfo() => Task.CompletedTask;

    [RelayCommand]
    private void OpenToolbox() =>
        new Views.TvToolboxWindow(App.Services.GetRequiredService<Services.TvContext>().Ip).Show(Services.DialogService.Owner!);

    [RelayCommand]
    private Task ToggleMode() => AskLicenseAsync();

    [RelayCommand]
    private Task UltimateOrBuy() => AskLicenseAsync();

    [RelayCommand]
    private void ResetBasicMode()
    {
        IsProMode = IsUltimateMode = false;
        LicenseLabel = "Basic";
    }

    /// <summary>Asks the licence server for Pro; the mode changes only when it says yes.</summary>
    public virtual Task AskLicenseAsync() => Task.CompletedTask;
}
