/*
 * Edits the list of TV app channels and keeps it stored as JSON in AppSettings. The constructor
 * loads the stored list, then subscribes to list changes, so loading itself does not trigger a
 * save. After that, adding, removing or moving a channel, or editing any property of a listed
 * channel, reserializes the whole list and saves it.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorvoTor.Helpers;
using TorvoTor.Interfaces;
using TorvoTor.Models;

namespace TorvoTor.ViewModels;

/// <summary>The TV app's channel list: add, move, remove; kept as <see cref="AppSettings.TvAppChannelsJson"/>.</summary>
public partial class TvAppSettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Web defaults write camelCase names and read names case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly ILocalizationService _localization;

    public TvAppSettingsViewModel(ILocalizationService localization)
    {
        _localization = localization;
        try
        {
            // A JSON null gives an empty list, and malformed JSON is swallowed below, so the
            // editor then starts empty.
            foreach (var channel in JsonSerializer.Deserialize<List<TvAppChannel>>(AppSettings.Default.TvAppChannelsJson, Json) ?? new())
                Add(channel);
        }
        catch (JsonException) { }
        // Subscribed after loading so the loaded channels are not written back at once.
        Channels.CollectionChanged += OnChannelsChanged;
        localization.LanguageChanged += (_, _) => OnPropertyChanged(string.Empty);
    }

    public ObservableCollection<TvAppChannel> Channels { get; } = new();
    public bool HasChannels => Channels.Count > 0;
    public string WarningText => _localization.GetString("lblTvAppWarning");
    public string HeaderText => _localization.GetString("lblTvAppChannels");
    public string DescriptionText => _localization.GetString("hintTvAppChannels");
    public string EmptyText => _localization.GetString("lblTvAppNoChannels");
    public string AddChannelText => _localization.GetString("lblAddChannel");
    public string NameWatermark => _localization.GetString("lblChannelName");
    public string UrlWatermark => _localization.GetString("lblChannelUrl");

    [RelayCommand] private void AddChannel() => Add(new TvAppChannel());
    [RelayCommand] private void RemoveChannel(TvAppChannel? channel) { if (channel is not null) Channels.Remove(channel); }
    [RelayCommand] private void MoveUp(TvAppChannel? channel) => Move(channel, -1);
    [RelayCommand] private void MoveDown(TvAppChannel? channel) => Move(channel, 1);

    private void Add(TvAppChannel channel)
    {
        // Any property change on a channel reserializes and saves the whole list.
        channel.PropertyChanged += (_, _) => Save();
        Channels.Add(channel);
    }

    private void Move(TvAppChannel? channel, int by)
    {
        var from = channel is null ? -1 : Channels.IndexOf(channel);
        // Moves that would leave the list are ignored; with three channels, moving the first up
        // (to index -1) or the last down (to index 3) does nothing.
        if (from >= 0 && from + by >= 0 && from + by < Channels.Count) Channels.Move(from, from + by);
    }

    private void OnChannelsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Every add, remove or move refreshes the empty-state flag and saves.
        OnPropertyChanged(nameof(HasChannels));
        Save();
    }

    private void Save()
    {
        AppSettings.Default.TvAppChannelsJson = JsonSerializer.Serialize(Channels, Json);
        AppSettings.Default.Save();
    }
}
