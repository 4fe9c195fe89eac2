/*
 * Backs a user control whose content is built from its paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TorvoTor.Views.Settings;

public class SettingsRowButton : UserControl
{
    public SettingsRowButton()
    {
        // Loads the markup during construction, so the content exists before the control is used.
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
