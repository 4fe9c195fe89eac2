using CommunityToolkit.Mvvm.ComponentModel;

namespace TorvoTor.Models;

/// <summary>One channel of the TV app: its name and its stream URL.</summary>
public partial class TvAppChannel : ObservableObject
{
    [ObservableProperty] private string name = string.Empty;
    [ObservableProperty] private string url = string.Empty;
}
