/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace TorvoTor.Views
{
    public partial class TvAppSettingsView : UserControl
    {
        public TvAppSettingsView()
        {
            // Without this call, the control shows none of its markup content.
            InitializeComponent();
        }
    }
}
