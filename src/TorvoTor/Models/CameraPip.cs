using CommunityToolkit.Mvvm.ComponentModel;

namespace TorvoTor.Models;

/// <summary>One camera of the Camera PiP settings.</summary>
public sealed record CameraPipCamera(string Name, string VideoUrl, string MjpegUrl);

/// <summary>The Camera PiP settings: up to 4 cameras, the mosaic style and sound.</summary>
public sealed record CameraPipSettings(IReadOnlyList<CameraPipCamera> Cameras, string MosaicStyle, bool Sound);

/// <summary>A camera row being edited.</summary>
public partial class CameraPipCameraEntry : ObservableObject
{
    [ObservableProperty] private string name = string.Empty;
    [ObservableProperty] private string videoUrl = string.Empty;
    [ObservableProperty] private string mjpegUrl = string.Empty;
}
