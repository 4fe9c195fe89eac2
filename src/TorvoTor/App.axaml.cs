/*
 * Builds the dependency-injection container when the framework starts, wires two settings handlers
 * to the certificate and update services, applies the saved theme and, under a desktop lifetime,
 * opens the main window. Every registration is a singleton, so each view model and service is made
 * once and shared. Services must be assigned before CreateMainWindow runs, because that method
 * resolves the main view model from it.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Microsoft.Extensions.DependencyInjection;
using TorvoTor.Catalog;
using TorvoTor.Certificate;
using TorvoTor.Helpers;
using TorvoTor.Interfaces;
using TorvoTor.Packaging;
using TorvoTor.Services;
using TorvoTor.ViewModels;
using TorvoTor.Views;

namespace TorvoTor;

public partial class App : Application
{
    /// <summary>The container the views reach for their services.</summary>
    public static IServiceProvider Services { get; private set; } = null!;

    public override void Initialize()
    {
        TransformAnimator.Register();
        AvaloniaXamlLoader.Load(this);
    }

    public static IServiceProvider BuildServices()
    {
        var services = new ServiceCollection();
        services.AddSingleton<ILocalizationService, LocalizationService>();
        services.AddSingleton<IDialogService, DialogService>();
        services.AddSingleton<TvContext>();
        services.AddSingleton<SdbClient>();
        services.AddSingleton<TvApps>();
        services.AddSingleton<Remote.SamsungRemoteClient>();
        services.AddSingleton<SamsungCertificateService>();
        services.AddSingleton<InstallService>();
        services.AddSingleton<CatalogService>();
        services.AddSingleton<UpdateService>();
        services.AddSingleton<AppSettingsViewModel>();
        // Four implementations share this interface: resolving IEnumerable<IAppSettingsProvider>
        // yields all four in registration order, while resolving a single one yields the last
        // registered.
        services.AddSingleton<IAppSettingsProvider, TizenTubeSettingsProvider>();
        services.AddSingleton<IAppSettingsProvider, JellyfinSettingsProvider>();
        services.AddSingleton<IAppSettingsProvider, TvAppSettingsProvider>();
        services.AddSingleton<IAppSettingsProvider, CameraPipSettingsProvider>();
        services.AddSingleton<AppIconsViewModel>();
        services.AddSingleton<SettingsViewModel>();
        services.AddSingleton<RemoteViewModel>();
        services.AddSingleton<InstalledAppsViewModel>();
        services.AddSingleton<MainWindowViewModel>();
        return services.BuildServiceProvider();
    }

    public static MainWindow CreateMainWindow() =>
        new() { DataContext = Services.GetRequiredService<MainWindowViewModel>() };

    public override void OnFrameworkInitializationCompleted()
    {
        Services = BuildServices();
        // Resolving the service here constructs it before any window exists; the returned instance
        // is not kept.
        Services.GetRequiredService<ILocalizationService>();
        // The lambda reads TvContext.Ip when the handler is invoked, not now, so it uses whatever
        // TV is selected at that moment.
        Services.GetRequiredService<SettingsViewModel>().PrepareCertificateHandler = () => Services.GetRequiredService<SamsungCertificateService>().PrepareAsync(Services.GetRequiredService<TvContext>().Ip);
        // The method group binds to the singleton UpdateService here; the settings view model only
        // calls it.
        Services.GetRequiredService<SettingsViewModel>().CheckForUpdatesHandler = Services.GetRequiredService<UpdateService>().CheckAndShowAsync;
        RequestedThemeVariant = AppSettings.Default.DarkMode ? ThemeVariant.Dark : ThemeVariant.Light;
        // Under any other lifetime no main window is created here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = CreateMainWindow();
        base.OnFrameworkInitializationCompleted();
    }
}
