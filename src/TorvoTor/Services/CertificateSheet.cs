using TorvoTor.Certificate;
using TorvoTor.Views;

namespace TorvoTor.Services;

/// <summary>
/// Wraps the certificate window so that callers on any thread can update it;
/// every call is marshalled onto the UI thread.
/// </summary>
public sealed class CertificateSheet
{
    private readonly CertificateWindow _window;

    public CertificateSheet(CertificateWindow window) => _window = window;

    public Task<bool> SignInChosen => _window.SignInChosen;
    /// <summary>
    /// Unlike the methods, subscriptions pass straight to the window and are not marshalled.
    /// </summary>
    public event EventHandler? CancelRequested
    {
        add => _window.CancelRequested += value;
        remove => _window.CancelRequested -= value;
    }

    /// <summary>
    /// Post returns without waiting; queued updates run on the UI thread in posting order.
    /// </summary>
    public void SetStage(CertificateStage stage) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(() => _window.SetStage(stage));

    public void Report(string message) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(() => _window.Report(message));

    public void Fail(string message) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(() => _window.Fail(message));

    /// <summary>
    /// Completes when the window's FinishAsync task completes, not when it starts.
    /// </summary>
    public Task FinishAsync() =>
        Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(_window.FinishAsync);

    public Task CloseAsync() =>
        Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(_window.Close).GetTask();
}
