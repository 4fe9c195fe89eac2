/*
 * Avalonia user control whose constructor loads the layout defined in its markup.
 */
using Avalonia.Controls;

namespace TorvoTor.Views.Settings;

public partial class SettingsBackupView : UserControl
{
    public SettingsBackupView()
    {
        InitializeComponent();
    }
}
