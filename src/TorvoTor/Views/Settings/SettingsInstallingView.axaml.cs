/*
 * Avalonia user control whose constructor only loads its paired markup.
 */
using Avalonia.Controls;

namespace TorvoTor.Views.Settings;

public partial class SettingsInstallingView : UserControl
{
    public SettingsInstallingView()
    {
        // Builds the control tree defined in the paired markup file.
        InitializeComponent();
    }
}
