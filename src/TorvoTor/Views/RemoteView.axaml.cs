/*
 * Connects a remote-control view to its view model and turns key presses into remote commands. The
 * view starts the view model's connect command once per view model, after it has both a data
 * context and a place in the visual tree. A static handler maps keys to key-code strings or to
 * play/pause, marking the event handled.
 */
using TorvoTor.Remote;
using TorvoTor.ViewModels;
using Avalonia.Controls;
using Avalonia.Input;

namespace TorvoTor.Views;

public partial class RemoteView : UserControl {
    /// <summary>
    /// The view model already connected, so repeated events don't reconnect it.
    /// </summary>
    private RemoteViewModel? _connected;

    public RemoteView() {
        InitializeComponent();
        // Both events call Hook because either may come last; Hook waits until both conditions
        // hold.
        DataContextChanged += (_, _) => Hook();
        AttachedToVisualTree += (_, _) => Hook();
    }

    private async void Hook() {
        if (DataContext is not RemoteViewModel vm || vm == _connected || VisualRoot is null) {
            return;
        }
        // Set before the await, so an event arriving during the connect sees this view model and
        // returns early.
        _connected = vm;
        Focus();
        await vm.ConnectCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Back and Escape both send KEY_RETURN, and top-row and numpad digits send the same digit
    /// codes.
    /// </summary>
    private static readonly Dictionary<Key, string> KeyboardMap = new() {
        [Key.Up] = "KEY_UP", [Key.Down] = "KEY_DOWN",
        [Key.Left] = "KEY_LEFT", [Key.Right] = "KEY_RIGHT",
        [Key.Enter] = "KEY_ENTER",
        [Key.Back] = "KEY_RETURN", [Key.Escape] = "KEY_RETURN",
        [Key.Home] = "KEY_HOME", [Key.M] = "KEY_MUTE",
        [Key.Add] = "KEY_VOLUP", [Key.OemPlus] = "KEY_VOLUP",
        [Key.Subtract] = "KEY_VOLDOWN", [Key.OemMinus] = "KEY_VOLDOWN",
        [Key.D0] = SamsungRemoteKeys.Digit(0), [Key.D1] = SamsungRemoteKeys.Digit(1), [Key.D2] = SamsungRemoteKeys.Digit(2),
        [Key.D3] = SamsungRemoteKeys.Digit(3), [Key.D4] = SamsungRemoteKeys.Digit(4), [Key.D5] = SamsungRemoteKeys.Digit(5),
        [Key.D6] = SamsungRemoteKeys.Digit(6), [Key.D7] = SamsungRemoteKeys.Digit(7), [Key.D8] = SamsungRemoteKeys.Digit(8),
        [Key.D9] = SamsungRemoteKeys.Digit(9),
        [Key.NumPad0] = SamsungRemoteKeys.Digit(0), [Key.NumPad1] = SamsungRemoteKeys.Digit(1), [Key.NumPad2] = SamsungRemoteKeys.Digit(2),
        [Key.NumPad3] = SamsungRemoteKeys.Digit(3), [Key.NumPad4] = SamsungRemoteKeys.Digit(4), [Key.NumPad5] = SamsungRemoteKeys.Digit(5),
        [Key.NumPad6] = SamsungRemoteKeys.Digit(6), [Key.NumPad7] = SamsungRemoteKeys.Digit(7), [Key.NumPad8] = SamsungRemoteKeys.Digit(8),
        [Key.NumPad9] = SamsungRemoteKeys.Digit(9),
    };

    /// <summary>
    /// Returns true only when the key was consumed. Text boxes keep their keys, and any modifier
    /// other than plain Shift is ignored, so Shift+OemPlus sends KEY_VOLUP while Ctrl+M returns
    /// false.
    /// </summary>
    public static async Task<bool> HandleKeyAsync(RemoteViewModel vm, KeyEventArgs e, IInputElement? focused) {
        if (focused is TextBox || e.KeyModifiers is not (KeyModifiers.None or KeyModifiers.Shift)) {
            return false;
        }
        if (e.Key == Key.Space) {
            e.Handled = true;
            await vm.PlayPauseCommand.ExecuteAsync(null);
            return true;
        }
        if (KeyboardMap.TryGetValue(e.Key, out var key)) {
            e.Handled = true;
            await vm.SendKeyCommand.ExecuteAsync(key);
            return true;
        }
        return false;
    }
}
