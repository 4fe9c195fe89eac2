/*
 * Code-behind that builds this user control from its paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TorvoTor.Views;

public partial class JellyfinSettingsView : UserControl
{
    public JellyfinSettingsView()
    {
        // Loading the markup here fills in the control's content when it is constructed.
        AvaloniaXamlLoader.Load(this);
    }
}
