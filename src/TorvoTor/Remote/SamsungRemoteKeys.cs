namespace TorvoTor.Remote;

/// <summary>The key codes the TV's remote-control channel takes.</summary>
public static class SamsungRemoteKeys
{
    public const string Play = "KEY_PLAY", Pause = "KEY_PAUSE";

    /// <summary>Every key the remote view and the keyboard send.</summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>
    {
        "KEY_UP", "KEY_DOWN", "KEY_LEFT", "KEY_RIGHT", "KEY_ENTER", "KEY_RETURN", "KEY_HOME", "KEY_MENU",
        "KEY_SOURCE", "KEY_INFO", "KEY_EXIT", "KEY_VOLUP", "KEY_VOLDOWN", "KEY_CHUP", "KEY_CHDOWN", "KEY_MUTE",
        "KEY_REWIND_", "KEY_REWIND", "KEY_STOP", "KEY_FF", "KEY_FF_", Play, Pause,
        "KEY_0", "KEY_1", "KEY_2", "KEY_3", "KEY_4", "KEY_5", "KEY_6", "KEY_7", "KEY_8", "KEY_9",
    };

    public static string Digit(int digit) => "KEY_" + digit;

    public static bool IsKnown(string? key) => key is not null && All.Contains(key);
}
