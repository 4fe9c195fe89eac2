/*
 * Starts the file log before anything else, then runs the Avalonia desktop app, sending Avalonia's
 * own log output to AvaloniaTraceSink once setup finishes.
 */
using Avalonia;
using Avalonia.Logging;
using TorvoTor.Diagnostics;

namespace TorvoTor;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        FileLog.Start();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().AfterSetup(_ => Logger.Sink = new AvaloniaTraceSink());
}
