/*
 * Defines a user control whose constructor loads its paired Avalonia XAML markup.
 */
using TorvoTor.Extensions;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using FluentAvalonia.UI.Controls;

namespace TorvoTor.Views.Settings
{
    public class SettingsAdvancedView : UserControl
    {
        public SettingsAdvancedView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Passing false skips the XAML load, so the control gets no markup-defined content.
        /// </summary>
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
                AvaloniaXamlLoader.Load(this);
        }
    }
}
