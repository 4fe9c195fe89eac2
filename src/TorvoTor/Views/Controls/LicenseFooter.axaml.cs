using Avalonia.Controls;
using System;
using Avalonia.Markup.Xaml;

namespace TorvoTor.Views.Controls
{
    public partial class LicenseFooter : UserControl
    {
        public LicenseFooter()
        {
            // Runs first because the named elements set below come from the loaded markup.
            InitializeComponent();

            // Texts and links set in code:
            CopyrightText.Text          = $"© {DateTime.Now.Year} · ";
            LicenseLink.NavigateUri     = new Uri("https://github.com/example-owner/example-app/blob/beta/LICENSE");
            AuthorLink.Content          = "Alex Example";
            AuthorLink.NavigateUri      = new Uri("https://author.example");
        }
    }
}
