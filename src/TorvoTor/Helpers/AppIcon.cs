using Avalonia.Controls;
using Avalonia.Platform;

namespace TorvoTor.Helpers;

/// <summary>The window icon: a plain placeholder image shipped with the program.</summary>
public static class AppIcon
{
    public static WindowIcon Current { get; } = new(AssetLoader.Open(new Uri("avares://TorvoTor/Assets/icon.png")));
}
