/*
 * Shows a countdown to a start time and closes itself with true once that time passes, or with
 * false if the user cancels. The constructor stores the time as UTC, fills the localized texts and
 * makes the window its own DataContext. The one-second timer starts when the window opens and
 * stops when it closes, and each tick recomputes the remaining time.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using TorvoTor.Certificate;
using TorvoTor.Helpers;

namespace TorvoTor.Views;

// Codebehind for opening while the signing certificate is not yet valid.
public partial class CertificateWaitWindow : Window
{
    private readonly DateTime _validFromUtc;
    /// <summary>
    /// Identity default, so the parameterless path shows keys unchanged.
    /// </summary>
    private readonly Func<string, string> _localize = key => key;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };

    public string TitleText { get; } = string.Empty;
    public string ValidInText { get; } = string.Empty;
    public string ContinuesText { get; } = string.Empty;
    public string BodyText { get; } = string.Empty;
    public string CancelText { get; } = string.Empty;

    // Parameterless ctor keeps the previewer happy.
    public CertificateWaitWindow() => InitializeComponent();

    public CertificateWaitWindow(DateTime validFromLocal, Func<string, string> localize)
        : this()
    {
        _localize = localize;
        // Stored as UTC so Tick can subtract DateTime.UtcNow directly.
        _validFromUtc = validFromLocal.ToUniversalTime();

        TitleText = localize("certificateNotYetValidTitle");
        ValidInText = localize("certValidIn");
        ContinuesText = localize("certContinuesByItself");
        BodyText = localize("certNotYetValidBody");
        CancelText = localize("lblCancel");
        DataContext = this;

        _timer.Tick += (_, _) => Tick();
        // Ticking once on open fills the countdown immediately, and closes at once if the time has
        // already passed.
        Opened += (_, _) => { Tick(); _timer.Start(); };
        Closed += (_, _) => _timer.Stop();
    }

    private void Tick()
    {
        // For example, valid from 10:00:05 at 10:00:02 leaves 3 seconds; zero or less falls
        // through to closing.
        var remaining = _validFromUtc - DateTime.UtcNow;
        if (remaining > TimeSpan.Zero)
        {
            CountdownText.Text = CertificateValidity.FormatCountdown(remaining);
            return;
        }

        // Elapsed: show a settled zero rather than a negative value, then close
        // with `true` so the caller proceeds.
        _timer.Stop();
        CountdownText.Text = CertificateValidity.FormatCountdown(TimeSpan.Zero);
        CaptionText.Text = _localize("certificateCountdownReady");
        Close(true);
    }

    /// <summary>
    /// False tells the caller the wait was abandoned.
    /// </summary>
    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close(false);
}
