using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using TorvoTor.Tests;

[assembly: AvaloniaTestApplication(typeof(TestApp))]
[assembly: AssemblyFixture(typeof(StandInsFixture))]

namespace TorvoTor.Tests;

/// <summary>The program's own App on the headless platform, with its data folder in a fresh temp folder.</summary>
public static class TestApp
{
    public static readonly string ConfigHome = Directory.CreateTempSubdirectory("torvotor-test-").FullName;

    [ModuleInitializer]
    internal static void UseTempDataFolder() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
