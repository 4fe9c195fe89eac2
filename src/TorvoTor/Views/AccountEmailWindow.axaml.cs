/*
 * Shows a dialog about an account with no email address, with localized text and numbered fix
 * steps, and can open the account page from the app settings before closing. The localizing
 * constructor fills every displayed property and binds the window to itself; the parameterless one
 * leaves them empty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Avalonia.Controls;
using TorvoTor.Helpers;
using Avalonia.Interactivity;

namespace TorvoTor.Views;

public partial class AccountEmailWindow : Window
{
    public string TitleText { get; } = string.Empty;

    public string BodyText { get; } = string.Empty;

    public string OpenText { get; } = string.Empty;

    public string CloseText { get; } = string.Empty;

    public IReadOnlyList<FixStep> FixSteps { get; } = Array.Empty<FixStep>();

    public AccountEmailWindow()
    {
        InitializeComponent();
    }

    public AccountEmailWindow(Func<string, string> localize) : this()
    {
        TitleText = localize("lblSamsungAccountNoEmailTitle");
        BodyText = localize("certNoEmailBody");
        OpenText = localize("lblOpenSamsungAccount");
        CloseText = localize("btn_Close");
        // Numbers come from the index plus one, so the third key becomes step 3.
        FixSteps = new[] { "certNoEmailStep1", "certNoEmailStep2", "certNoEmailStep3" }
            .Select((key, i) => new FixStep(i + 1, localize(key)))
            .ToList();
        // The get-only properties are set only above, so binding must come after they hold their
        // final values.
        DataContext = this;
    }

    private void OnOpenClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Shell execution lets the system open the address in its default handler; failures
            // are only traced.
            Process.Start(new ProcessStartInfo { FileName = AppSettings.Default.SamsungAccountUrl, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Trace.WriteLine("[Cert] Couldn't open the Samsung account page: " + ex.Message);
        }
        // Closes whether or not the page opened.
        Close();
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();

    /// <summary>One numbered step of the fix walkthrough.</summary>
    public sealed record FixStep(int Number, string Text)
    {
        public bool IsFirst => Number == 1;
    }
}
