/*
 * Shows a guide window bound to a view model, closes with the model's Finished result, and while
 * open polls the model every four seconds until it reports ready.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using TorvoTor.ViewModels;
using TorvoTor.Helpers;

namespace TorvoTor.Views;

public partial class DevModeGuideWindow : Window
{
    public DevModeGuideWindow() { InitializeComponent(); }

    public DevModeGuideWindow(DevModeGuideViewModel model) : this()
    {
        DataContext = model;
        // The value passed to Finished becomes the window's dialog result.
        model.Finished += goOn => Close(goOn);

        // Polling check: try to light up automatically from device side.
        _timer.Tick += async (_, _) =>
        {
            // Once ready, polling stops for good rather than skipping ticks.
            if (model.IsReady) { _timer.Stop(); return; }
            await model.CheckAsync(silent: false);
        };
        Opened += (_, _) => _timer.Start();
        Closed += (_, _) => _timer.Stop();
    }

    private readonly DispatcherTimer _timer = new() { Interval = System.TimeSpan.FromSeconds(4) };
}
