using Avalonia.Controls;

namespace TorvoTor.Views;

/// <summary>The Camera PiP editor: up to 4 cameras, the mosaic style and sound.</summary>
public partial class CameraPipSettingsView : UserControl
{
    public CameraPipSettingsView() => InitializeComponent();
}
