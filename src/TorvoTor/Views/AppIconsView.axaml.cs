using Avalonia.Controls;

namespace TorvoTor.Views;

/// <summary>The App icons editor ("All apps").</summary>
public partial class AppIconsView : UserControl
{
    public AppIconsView() => InitializeComponent();
}
