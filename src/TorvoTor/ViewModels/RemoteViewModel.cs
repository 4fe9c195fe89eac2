/*
 * Keeps a SamsungRemoteClient connected to whichever TV the shared TvContext holds and reconnects
 * when its Ip changes. ConnectAsync connects, disconnects or does nothing depending on that TV.
 * SendKey and PlayPause can run only while connected, and a failed send marks the remote as
 * disconnected.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorvoTor.Remote;
using TorvoTor.Services;

namespace TorvoTor.ViewModels;

/// <summary>The remote control over the chosen TV's remote-control WebSocket.</summary>
public partial class RemoteViewModel : ViewModelBase
{
    private readonly TvContext _tv;
    private readonly SamsungRemoteClient _client;
    /// <summary>
    /// The current connect attempt; Connect returns it while it runs instead of starting a second
    /// one.
    /// </summary>
    private Task? _connecting;
    /// <summary>
    /// A local guess of the play state: it is reset on each reconnect and flipped after each
    /// PlayPause.
    /// </summary>
    private bool _playing;

    public RemoteViewModel(TvContext tv, SamsungRemoteClient client)
    {
        _tv = tv;
        _client = client;
        tv.PropertyChanged += OnTvChanged;
    }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendKeyCommand), nameof(PlayPauseCommand))]
    private bool isConnected;

    private async void OnTvChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(TvContext.Ip)) await ConnectCommand.ExecuteAsync(null);
    }

    /// <summary>Connects to the chosen TV (once at a time, then again when the TV changed meanwhile;
    /// nothing to do when already connected to it).</summary>
    [RelayCommand]
    private Task Connect() => _connecting is { IsCompleted: false } ? _connecting : _connecting = ConnectAsync();

    private async Task ConnectAsync()
    {
        var ip = _tv.Ip;
        // Already connected to the same address, so the connection is kept and the flags stay as
        // they are.
        if (_client.IsConnected && _client.Ip == ip) return;
        IsConnected = false;
        _playing = false;
        // With no TV chosen the client is disconnected and IsConnected stays false.
        if (!_tv.HasTv) _client.Disconnect();
        else IsConnected = await _client.ConnectAsync(ip, "TorvoTor", TimeSpan.FromSeconds(5));
        // If the TV changed while connecting, this runs again for the new address; the repeats
        // stop once the Ip holds still.
        if (ip != _tv.Ip) await ConnectAsync();
    }

    [RelayCommand(CanExecute = nameof(IsConnected))]
    private async Task SendKey(string? key)
    {
        // Unknown keys are ignored; a failed send sets IsConnected to false, which disables both
        // commands.
        if (IsConnected && SamsungRemoteKeys.IsKnown(key) && !await _client.SendKeyAsync(key!)) IsConnected = false;
    }

    /// <summary>Play and pause in turn.</summary>
    [RelayCommand(CanExecute = nameof(IsConnected))]
    private async Task PlayPause()
    {
        if (!IsConnected) return;
        await SendKey(_playing ? SamsungRemoteKeys.Pause : SamsungRemoteKeys.Play);
        // The state flips even when the send failed.
        _playing = !_playing;
    }
}
