using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using TorvoTor.Tests;

[assembly: AvaloniaTestApplication(typeof(TestApp))]
[assembly: AssemblyFixture(typeof(StandInsFixture))]

namespace TorvoTor.Tests;

/// <summary>The program's own App on the headless platform, with its data folder in a fresh temp folder.</summary>
public static class TestApp
{
    /// <summary>
    /// A new folder each run keeps test settings away from the user's config.
    /// </summary>
    public static readonly string ConfigHome = Directory.CreateTempSubdirectory("torvotor-test-").FullName;

    /// <summary>
    /// A module initializer runs before any test code, so the data folder is the temp one from the
    /// first settings read.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTempDataFolder() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);

    /// <summary>The desktop lifetime: no main window but while a test sets one.</summary>
    public static readonly ClassicDesktopStyleApplicationLifetime Lifetime = new();

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<HeadlessApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>Tests that change what the others share (the main window, the certificate type): they run alone.</summary>
[CollectionDefinition(DisableParallelization = true)]
public class RunsAlone;

/// <summary>The App with the tests' desktop lifetime; the main window the App makes at its start is not shown here.</summary>
public class HeadlessApp : App
{
    public override void RegisterServices()
    {
        // Set before base.RegisterServices so that services registered there get the tests'
        // lifetime.
        ApplicationLifetime = TestApp.Lifetime;
        base.RegisterServices();
    }

    public override void OnFrameworkInitializationCompleted()
    {
        base.OnFrameworkInitializationCompleted();
        // Cleared after base start so the window App made is not the main window. Tests set their
        // own.
        TestApp.Lifetime.MainWindow = null;
    }
}
