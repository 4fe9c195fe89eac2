/*
 * A settings user control whose layout comes from its paired XAML, loaded at construction.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TorvoTor.Views.Settings;

public class SettingsLanguageView : UserControl
{
    public SettingsLanguageView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Passing false skips the XAML load, so the declared layout is not applied.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
