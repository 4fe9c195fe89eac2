namespace TorvoTor.Models;

/// <summary>A TV found on the network (or typed in).</summary>
public sealed record NetworkDevice(string IpAddress, string? DeviceName = null, string? ModelName = null, bool DebugPortOpen = false);

/// <summary>What the TV picker closed with: a TV, "enter an IP by hand", or "scan again".</summary>
public sealed record TvPickerResult(NetworkDevice? Device, bool IsManual, bool IsRescan);

/// <summary>An app the toolbox can start: the TV's own, a system app or an agent app.</summary>
public sealed class ToolboxItem
{
    public string Name { get; init; } = string.Empty;
    public string AppId { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public string Size { get; init; } = string.Empty;
    public bool HasSize => !string.IsNullOrEmpty(Size);
    public Avalonia.Media.IImage? Icon { get; init; }
    public string Description { get; init; } = string.Empty;
    public bool IsCautionRequired { get; init; }
    public string Warning { get; init; } = string.Empty;
    public bool HasWarning => !string.IsNullOrEmpty(Warning);
}

/// <summary>One line of TV information.</summary>
public sealed record DeviceInfoRow(string Label, string Value);
