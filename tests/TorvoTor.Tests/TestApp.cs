using Avalonia;
using Avalonia.Headless;
using TorvoTor.Tests;

[assembly: AvaloniaTestApplication(typeof(TestApp))]

namespace TorvoTor.Tests;

/// <summary>The program's own App on the headless platform, with its data folder in a fresh temp folder.</summary>
public static class TestApp
{
    public static readonly string ConfigHome = Directory.CreateTempSubdirectory("torvotor-test-").FullName;

    public static AppBuilder BuildAvaloniaApp()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}
