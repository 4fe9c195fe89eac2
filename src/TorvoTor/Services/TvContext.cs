using CommunityToolkit.Mvvm.ComponentModel;
using TorvoTor.Helpers;
using TorvoTor.Models;

namespace TorvoTor.Services;

/// <summary>The TV the user chose: its IP is kept in the settings, the rest is what the TV said of itself.</summary>
public partial class TvContext : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Ip), nameof(HasTv))]
    private NetworkDevice? device;

    public TvContext()
    {
        if (!string.IsNullOrWhiteSpace(AppSettings.Default.TvIp))
            device = new NetworkDevice(AppSettings.Default.TvIp);
    }

    public string Ip => Device?.IpAddress ?? string.Empty;

    public bool HasTv => Device is not null;

    partial void OnDeviceChanged(NetworkDevice? value)
    {
        AppSettings.Default.TvIp = value?.IpAddress ?? string.Empty;
        AppSettings.Default.Save();
    }
}
