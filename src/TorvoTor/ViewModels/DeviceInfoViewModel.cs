/*
 * Loads the TV information shown as label/value rows each time Load runs. It first asks the TV's
 * REST interface and, when that answers, adds a fixed sequence of localized rows; the subtitle
 * names the TV or says it did not answer. It then runs sdb capability and adds one row per
 * "key:value" output line, so either source can fill the list on its own. Close only raises
 * OnRequestClose for the owner to act on.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorvoTor.Extensions;
using TorvoTor.Models;
using TorvoTor.Services;

namespace TorvoTor.ViewModels;

/// <summary>TV information: rows read from the TV's REST description and from <c>sdb capability</c>.</summary>
public partial class DeviceInfoViewModel : ViewModelBase
{
    private readonly string _ip;
    private readonly SdbClient _sdb;

    public DeviceInfoViewModel(string ip, SdbClient sdb)
    {
        _ip = ip;
        _sdb = sdb;
        subtitle = ip;
    }

    public event Action? OnRequestClose;

    public ObservableCollection<DeviceInfoRow> Rows { get; } = new();

    [ObservableProperty] private string subtitle = string.Empty;
    [ObservableProperty] private bool isLoading;

    [RelayCommand]
    private async Task Load()
    {
        IsLoading = true;
        // Cleared first so a repeated load does not duplicate rows.
        Rows.Clear();
        var info = await TvApi.GetInfoAsync(_ip);
        Subtitle = info is null ? string.Format("statusTvNoAnswer".Localized(), _ip) : $"{info.Name} · {_ip}";
        if (info is not null)
        {
            foreach (var (key, value) in new[]
            {
                ("infoName", info.Name), ("infoModel", info.ModelName), ("infoModelCode", info.Model), ("infoOs", info.Os),
                ("infoResolution", info.Resolution), ("infoFirmware", info.Firmware),
                ("infoDeveloperMode", (info.DeveloperMode ? "lblOn" : "lblOff").Localized()), ("infoDeveloperIp", info.DeveloperIp),
                ("infoDuid", info.Duid), ("infoWifiMac", info.WifiMac), ("infoNetwork", info.NetworkType), ("infoIp", info.Ip),
                ("infoApiVersion", info.ApiVersion)
            })
                Rows.Add(new DeviceInfoRow(key.Localized(), value));
        }
        var capability = await _sdb.RunAsync(_ip, "capability");
        // A failed sdb call adds no rows, leaving only those from the REST answer.
        if (capability.Ok)
            foreach (var line in capability.Output.Split('\n'))
                if (line.Split(':', 2) is [var key, var value])
                    Rows.Add(new DeviceInfoRow(key.Trim(), value.Trim()));
        IsLoading = false;
    }

    [RelayCommand]
    private void Close() => OnRequestClose?.Invoke();
}
