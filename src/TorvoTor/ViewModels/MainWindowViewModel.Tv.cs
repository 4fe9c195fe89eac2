/*
 * Holds the chosen TV and the licence mode for the main window. ChooseTv scans the configured
 * subnet, shows the picker and scans again for as long as the picker asks for a rescan.
 * SelectTvAsync asks the TV for its info, may show the developer-mode guide, probes the SDB port
 * and connects, then stores the device in the shared TvContext. ShowTv then copies that device
 * into the header fields. AskLicenseAsync posts the requested plan to the licence server and
 * changes IsProMode and IsUltimateMode only when the answer is valid.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using TorvoTor.Helpers;
using TorvoTor.Models;
using TorvoTor.Services;
using TorvoTor.Views;

namespace TorvoTor.ViewModels;

/// <summary>The chosen TV (the header and the sidebar's TV card) and the mode the licence server grants.</summary>
public partial class MainWindowViewModel
{
    /// <summary>
    /// A single static client with a 10-second timeout; a timeout ends up in AskLicenseAsync's
    /// TaskCanceledException catch.
    /// </summary>
    private static readonly HttpClient LicenseHttp = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// Both are looked up in the service container on each use rather than stored, so every part of
    /// the window reads the same TvContext.
    /// </summary>
    private static TvContext Tv => App.Services.GetRequiredService<TvContext>();
    private static SdbClient Sdb => App.Services.GetRequiredService<SdbClient>();

    // ----- the chosen TV -----

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTvModelName))]
    private string tvModelName = string.Empty;

    public bool HasTvModelName => !string.IsNullOrEmpty(TvModelName);

    public TvStatus ChosenTvStatus { get; } = new();

    [ObservableProperty]
    private string tvName = string.Empty;

    [ObservableProperty]
    private string tvSubtitle = string.Empty;

    [ObservableProperty]
    private string statusText = string.Empty;

    /// <summary>Called once the window has opened: shows the kept TV and connects to it (no guide at start).</summary>
    public async Task InitializeAsync()
    {
        ShowTv();
        // At startup the kept TV is reconnected without the guide; with no kept TV only the header
        // is filled in.
        if (Tv.Device is { } device) await SelectTvAsync(device, openGuide: false);
    }

    [RelayCommand]
    private async Task ChooseTv()
    {
        // The loop repeats only when the picker returns a rescan request; any other result ends
        // it.
        while (true)
        {
            IsBusy = true;
            StatusText = L("statusScanning");
            var devices = await NetworkScanner.ScanAsync(AppSettings.Default.ScanSubnet);
            IsBusy = false;
            StatusText = string.Format(L("statusTvsFound"), devices.Count);
            // Without an owner window the scan result is reported in the status line and no picker
            // opens.
            if (DialogService.Owner is not { } owner) return;
            var result = await new TvPickerWindow(devices, Tv.Device, L).ShowDialog<TvPickerResult?>(owner);
            if (result?.IsRescan == true) continue;
            if (result?.Device is { } device) await SelectTvAsync(device);
            return;
        }
    }

    /// <summary>Makes this the chosen TV: reads what it says of itself, opens the developer-mode guide when its
    /// developer mode is off or names another IP than this machine's, and connects SDB when its port is open.</summary>
    public async Task SelectTvAsync(NetworkDevice device, bool openGuide = true)
    {
        var ip = device.IpAddress;
        IsBusy = true;
        StatusText = string.Format(L("statusTvConnecting"), ip);
        var info = await TvApi.GetInfoAsync(ip);
        // The guide opens only when asked for, the TV answered, it is not ready for this machine's
        // address toward it, and an owner window exists.
        if (openGuide && info is not null && !DevModeGuideViewModel.IsReadyFor(info, TvApi.LocalAddressToward(ip))
            && DialogService.Owner is { } owner)
        {
            // Closing the guide with false cancels the whole choice: the status clears, busy ends
            // and Tv.Device keeps its previous value.
            if (!await new DevModeGuideWindow(new DevModeGuideViewModel(ip, info)).ShowDialog<bool>(owner))
            {
                (StatusText, IsBusy) = (string.Empty, false);
                return;
            }
            // The info is read again because the guide may have changed developer mode; if the TV
            // no longer answers, the earlier info is kept.
            info = await TvApi.GetInfoAsync(ip) ?? info;
        }
        var debugOpen = await TvApi.IsPortOpenAsync(ip, SdbClient.Port);
        // SDB connects only when the port probe succeeded; a closed port skips the connect attempt
        // entirely.
        var connected = debugOpen && (await Sdb.ConnectAsync(ip)).Ok;
        // The TV's own name and model take priority over the scan's values, and the port result is
        // stored with the device.
        Tv.Device = new NetworkDevice(ip, info?.Name ?? device.DeviceName, info?.ModelName ?? device.ModelName, debugOpen);
        ChosenTvStatus.IsFound = info is not null;
        ChosenTvStatus.IsConnected = connected;
        ShowTv();
        // Picks one of three messages: the TV gave no answer, SDB is connected, or the TV answered
        // but SDB did not connect.
        StatusText = string.Format(L(info is null ? "statusTvNoAnswer" : connected ? "statusTvConnected" : "statusTvNoSdb"), TvName);
        Trace.WriteLine($"[TV] {ip}: {info?.ModelName ?? "no answer"}, developer mode {info?.DeveloperMode}, sdb connected {connected}");
        IsBusy = false;
    }

    private void ShowTv()
    {
        var d = Tv.Device;
        // Falls back from the device name to a generic TV label, and to a "no TV" label when
        // nothing is chosen.
        TvName = d is null ? L("lblNoTvChosen") : string.IsNullOrEmpty(d.DeviceName) ? L("tvCardSamsungTv") : d.DeviceName;
        TvSubtitle = d is null ? string.Empty : string.IsNullOrEmpty(d.ModelName) ? d.IpAddress : $"{d.ModelName} · {d.IpAddress}";
        TvModelName = d?.ModelName ?? string.Empty;
    }

    [RelayCommand]
    private void ShowDeviceInfo()
    {
        if (ChosenIp() is { } ip) Open(new DeviceInfoWindow(new DeviceInfoViewModel(ip, Sdb)));
    }

    [RelayCommand]
    private void OpenToolbox()
    {
        if (ChosenIp() is { } ip) Open(new TvToolboxWindow(ip));
    }

    /// <summary>
    /// Returns null and puts "no TV chosen" in the status line when there is no TV, so callers
    /// simply skip opening their window.
    /// </summary>
    private string? ChosenIp()
    {
        if (Tv.HasTv) return Tv.Ip;
        StatusText = L("lblNoTvChosen");
        return null;
    }

    /// <summary>
    /// The window is not modal: it is owned by the main window when one exists and opens on its own
    /// otherwise.
    /// </summary>
    private static void Open(Window window)
    {
        if (DialogService.Owner is { } owner) window.Show(owner);
        else window.Show();
    }

    // ----- mode -----

    [RelayCommand]
    private Task ToggleMode()
    {
        // Turning the switch on goes through the licence server; turning it off resets to basic at
        // once, without a request.
        if (!IsProMode) return AskLicenseAsync("pro");
        ResetBasicMode();
        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task UltimateOrBuy() => AskLicenseAsync("ultimate");

    [RelayCommand]
    private void ResetBasicMode()
    {
        IsProMode = IsUltimateMode = false;
        ShowModeLabel();
    }

    /// <summary>The header's mode label, in the current language.</summary>
    private void ShowModeLabel() => LicenseLabel = L(IsUltimateMode ? "lblModeUltimate" : IsProMode ? "lblModePro" : "lblModeBasic");

    /// <summary>Asks the licence server for a plan; the mode changes only when it says yes.</summary>
    public virtual async Task AskLicenseAsync(string plan = "pro")
    {
        IsBusy = true;
        try
        {
            // Posts the plan and the app version as JSON to the configured URL plus "/check"; a
            // trailing slash on the URL is trimmed so the path is not doubled.
            using var response = await LicenseHttp.PostAsJsonAsync(AppSettings.Default.LicenseServerUrl.TrimEnd('/') + "/check",
                new { plan, version = AppSettings.Default.AppVersion });
            // The body is parsed whatever the status code, so a refusal can show its reason; JSON
            // that is not an object gives null.
            var answer = JsonNode.Parse(await response.Content.ReadAsStringAsync()) as JsonObject;
            // Both a success status and "valid": true are needed; a missing or false value counts
            // as a refusal.
            if (response.IsSuccessStatusCode && answer?["valid"]?.GetValue<bool>() == true)
            {
                // Pro is set for both plans, so Ultimate never appears without Pro.
                IsUltimateMode = plan == "ultimate";
                IsProMode = true;
                ShowModeLabel();
                StatusText = LicenseLabel;
            }
            else
                StatusText = string.Format(L("statusLicenseRefused"), answer?["reason"]?.ToString() ?? ((int)response.StatusCode).ToString());
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            StatusText = string.Format(L("statusLicenseUnreachable"), ex.Message);
        }
        // The log line reuses the status text, so it records whichever outcome above was reached.
        Trace.WriteLine("[License] " + plan + ": " + StatusText);
        IsBusy = false;
    }
}
