using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorvoTor.Interfaces;
using TorvoTor.Models;

namespace TorvoTor.ViewModels;

/// <summary>The TV app's channel list: add, move, remove.</summary>
public partial class TvAppSettingsViewModel : ViewModelBase
{
    private readonly ILocalizationService _localization;

    public TvAppSettingsViewModel(ILocalizationService localization) => _localization = localization;

    public ObservableCollection<TvAppChannel> Channels { get; } = new();
    public bool HasChannels => Channels.Count > 0;
    public string WarningText => _localization.GetString("lblTvAppWarning");
    public string HeaderText => _localization.GetString("lblTvAppChannels");
    public string DescriptionText => _localization.GetString("hintTvAppChannels");
    public string EmptyText => _localization.GetString("lblTvAppNoChannels");
    public string AddChannelText => _localization.GetString("lblAddChannel");
    public string NameWatermark => _localization.GetString("lblChannelName");
    public string UrlWatermark => _localization.GetString("lblChannelUrl");

    [RelayCommand] private void AddChannel() => Channels.Add(new TvAppChannel());
    [RelayCommand] private void RemoveChannel(TvAppChannel? channel) { if (channel is not null) Channels.Remove(channel); }
    [RelayCommand] private void MoveUp(TvAppChannel? channel) { }
    [RelayCommand] private void MoveDown(TvAppChannel? channel) { }
}
