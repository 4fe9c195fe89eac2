/*
 * Guides the user through turning on the TV's developer mode with this machine's address, and
 * reports when the TV is ready. The constructor builds five localized steps, of which only step 4
 * carries the local address with a copy command, then shows a first status from the info it was
 * given without asking the TV. Show derives readiness, status text, button label and step
 * highlighting from one TvInfo. The primary command asks the TV again until it is ready, then
 * raises Finished with true; the secondary command raises it with false.
 */
using System.Collections.ObjectModel;
using Avalonia.Input.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorvoTor.Extensions;
using TorvoTor.Services;

namespace TorvoTor.ViewModels;

/// <summary>The developer-mode guide: the steps to switch the TV's developer mode on with this machine's IP.</summary>
public partial class DevModeGuideViewModel : ViewModelBase
{
    private readonly string _ip;

    public DevModeGuideViewModel(string ip, TvInfo? info)
    {
        _ip = ip;
        // The address the TV must list as its developer IP; IsReadyFor compares against it.
        LocalIp = TvApi.LocalAddressToward(ip);
        Title = "devGuideTitle".Localized();
        Subtitle = info is null ? ip : $"{info.Name} · {ip}";
        HintText = "devGuideHint".Localized();
        SecondaryLabel = "lblCancel".Localized();
        // Set on the backing field; Show below replaces it anyway from the readiness it computes.
        primaryLabel = "devGuideCheck".Localized();
        // One copy command shared by all steps; it does nothing when there is no owner window or
        // clipboard.
        var copy = new AsyncRelayCommand(async () =>
        {
            if (Services.DialogService.Owner?.Clipboard is { } clipboard) await clipboard.SetTextAsync(LocalIp);
        });
        // Steps 1 to 5 use the text keys devGuideStep{n} and devGuideStep{n}Text; only step 4 gets
        // the address, so only its CanCopy is true.
        for (var n = 1; n <= 5; n++)
            Steps.Add(new DevModeGuideStepItem
            {
                Num = n, Title = $"devGuideStep{n}".Localized(), Description = $"devGuideStep{n}Text".Localized(),
                Command = n == 4 ? LocalIp : string.Empty, CopyLabel = "lblCopy".Localized(), CopyCommand = copy
            });
        Show(info);
    }

    public event Action<bool>? Finished;

    /// <summary>This machine's address toward the TV: what the TV's developer IP must be.</summary>
    public string LocalIp { get; }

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

    /// <summary>Ready: the TV's developer mode is on and names this machine's address.</summary>
    public static bool IsReadyFor(TvInfo? info, string localIp) =>
        info is { DeveloperMode: true } && !string.IsNullOrEmpty(localIp) && info.DeveloperIp == localIp;

    /// <summary>Asks the TV again; <paramref name="silent"/> keeps the status line as it is while checking.</summary>
    public async Task CheckAsync(bool silent)
    {
        // A silent check only skips the "checking" text; Show still replaces the status when the
        // answer arrives.
        IsChecking = true;
        if (!silent) StatusText = "devGuideChecking".Localized();
        Show(await TvApi.GetInfoAsync(_ip));
        IsChecking = false;
    }

    /// <summary>
    /// Status is chosen in order: ready; no answer (null info); developer mode on but naming
    /// another IP, which is shown; developer mode off.
    /// </summary>
    private void Show(TvInfo? info)
    {
        IsReady = IsReadyFor(info, LocalIp);
        StatusText = IsReady ? "devGuideReady".Localized()
            : info is null ? "devGuideWaiting".Localized()
            : info.DeveloperMode ? string.Format("devGuideOtherIp".Localized(), info.DeveloperIp)
            : "devGuideOff".Localized();
        PrimaryLabel = (IsReady ? "devGuideContinue" : "devGuideCheck").Localized();
        foreach (var step in Steps)
        {
            // While not ready, step 4 is highlighted; once ready, no step is current and every
            // step is dimmed to half opacity.
            step.IsCurrent = !IsReady && step.Num == 4;
            step.Alpha = IsReady ? 0.5 : 1;
        }
    }

    [RelayCommand]
    private async Task Primary()
    {
        // One button both checks and continues: it checks while not ready, and after a check finds
        // the TV ready the same button finishes.
        if (!IsReady) await CheckAsync(false);
        else Finished?.Invoke(true);
    }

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
