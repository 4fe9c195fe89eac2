using TorvoTor.Helpers;
using TorvoTor.Stubs;

namespace TorvoTor.Tests;

/// <summary>Starts the stand-ins once for the whole test run (TVs on 127.0.0.1 and 127.0.0.2, the services
/// on 127.0.0.1:5080), puts stubs/sdb on PATH and points the program's settings at them.</summary>
public sealed class StandInsFixture : IAsyncLifetime
{
    public const string Tv1 = "127.0.0.1", Tv2 = "127.0.0.2", Services = "http://127.0.0.1:5080";

    private FileStream? _lock;

    public StandInHost Host { get; private set; } = null!;

    public async ValueTask InitializeAsync()
    {
        // The stand-ins listen on fixed loopback ports: one test run at a time on this machine.
        var lockPath = Path.Combine(Path.GetTempPath(), "torvotor-standins.lock");
        while (_lock is null)
        {
            // FileShare.None makes this throw while another run holds the file. It retries every
            // 500 ms with no limit, and the lock is kept until DisposeAsync.
            try { _lock = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { await Task.Delay(500); }
        }
        var options = new StandInOptions();
        Host = await StandIns.StartAsync(options);
        // Prepended to PATH so sdb is found in the stubs folder before any other sdb.
        var stubs = Path.GetDirectoryName(Path.GetFullPath(options.DataDir))!;
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

        var settings = AppSettings.Default;
        settings.GitHubApiUrl = Services + "/github";
        settings.CatalogUrl = Services + "/catalog.json";
        settings.SamsungAccountUrl = Services + "/samsung";
        settings.CertificateAuthorityUrl = Services + "/samsung/ca";
        settings.LicenseServerUrl = Services + "/license";
        // Keeps device scans on loopback, where Tv1 and Tv2 listen.
        settings.ScanSubnet = "127.0.0";
        // Saved so the program reads these addresses back from disk.
        settings.Save();
    }

    public async ValueTask DisposeAsync()
    {
        await Host.DisposeAsync();
        // The host is disposed before the lock is released, so the next run does not find the
        // ports still bound.
        _lock?.Dispose();
    }
}
