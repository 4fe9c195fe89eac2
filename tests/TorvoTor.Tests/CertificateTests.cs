using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using TorvoTor.Certificate;
using TorvoTor.Helpers;
using TorvoTor.Interfaces;
using TorvoTor.Models;
using TorvoTor.Services;
using TorvoTor.ViewModels;
using TorvoTor.Views;

namespace TorvoTor.Tests;

public class CertificateTests(StandInsFixture standIns)
{
    /// <summary>
    /// Polls (with no time limit) until the service exposes its sign-in window. It then clicks the
    /// window's first "primary" button to start signing in.
    /// </summary>
    private static async Task<CertificateWindow> SignInShown(SamsungCertificateService service)
    {
        while (service.Window is null) await Task.Delay(20);
        var window = service.Window;
        window.GetVisualDescendants().OfType<Button>().First(b => b.Classes.Contains("primary"))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        return window;
    }

    [AvaloniaFact]
    public async Task Prepare_certificate_signs_in_saves_both_and_obeys_force_login()
    {
        using var http = new HttpClient();
        var service = App.Services.GetRequiredService<SamsungCertificateService>();
        App.Services.GetRequiredService<TvContext>().Device = new NetworkDevice(StandInsFixture.Tv1);
        AppSettings.Default.TvDuids = "EXTRA-DUID-1\n";
        var browser = SamsungCertificateService.OpenBrowser;
        try
        {
            // HttpClient follows the sign-in redirect, which carries the access token to the
            // program's callback.
            SamsungCertificateService.OpenBrowser = url => _ = http.GetAsync(url);
            var run = App.Services.GetRequiredService<SettingsViewModel>().PrepareCertificateCommand.ExecuteAsync(null);
            var window = await SignInShown(service);
            await run.WaitAsync(TimeSpan.FromSeconds(60));

            Assert.All(window.Steps, s => Assert.True(s.IsDone));
            var duid = standIns.Host.Tvs[0].Duid;
            // The distributor certificate covers the TV's DUID and the extra DUID from settings,
            // and no other device.
            Assert.True(SamsungCertificateService.WillDo(duid));
            Assert.True(SamsungCertificateService.WillDo("EXTRA-DUID-1"));
            Assert.False(SamsungCertificateService.WillDo("uuid:another-tv"));
            var author = X509CertificateLoader.LoadPkcs12CollectionFromFile(SamsungCertificateService.AuthorPath, SamsungCertificateService.Password);
            Assert.Equal(2, author.Count);
            Assert.Contains(author, c => c.HasPrivateKey && c.Subject == "CN=tester@example.com");

            // Saved certificates do for an install; with "always sign in" the flow runs, and closing the
            // window while signing in reports cancelled.
            Assert.True(await service.EnsureAsync(StandInsFixture.Tv1).WaitAsync(TimeSpan.FromSeconds(20)));
            AppSettings.Default.ForceSamsungLogin = true;
            // A no-op browser means the sign-in never completes, so the forced flow waits until
            // its window is closed.
            SamsungCertificateService.OpenBrowser = _ => { };
            var forced = service.EnsureAsync(StandInsFixture.Tv1);
            (await SignInShown(service)).Close();
            Assert.False(await forced.WaitAsync(TimeSpan.FromSeconds(20)));
        }
        finally
        {
            SamsungCertificateService.OpenBrowser = browser;
            AppSettings.Default.ForceSamsungLogin = false;
            AppSettings.Default.TvDuids = string.Empty;
        }
    }

    [Fact]
    public void Stages_run_in_order_with_their_texts_and_levels()
    {
        Assert.Equal(new[] { CertificateStage.ReadingDuid, CertificateStage.SigningIn, CertificateStage.CreatingAuthor,
            CertificateStage.CreatingDistributor, CertificateStage.Saving }, CertificateStages.Steps.Select(s => s.Stage));
        Assert.All(CertificateStages.Steps, s => Assert.StartsWith("certStage", s.TextKey));
        Assert.Equal("certLevelPublic", CertificateStages.LevelKey(CertificatePrivilegeLevel.Public));
        Assert.Equal("certLevelPartner", CertificateStages.LevelKey(CertificatePrivilegeLevel.Partner));
    }

    /// <summary>
    /// Negative spans show 0:00, and partial seconds round up (59.2 s gives 1:00). Hours appear
    /// only from 3600 s on.
    /// </summary>
    [Theory]
    [InlineData(-5, "0:00")]
    [InlineData(0, "0:00")]
    [InlineData(59.2, "1:00")]
    [InlineData(61, "1:01")]
    [InlineData(3599, "59:59")]
    [InlineData(3600, "1:00:00")]
    [InlineData(3725, "1:02:05")]
    public void Countdown_reads_minutes_and_seconds_then_hours(double seconds, string expected) =>
        Assert.Equal(expected, CertificateValidity.FormatCountdown(TimeSpan.FromSeconds(seconds)));

    /// <summary>
    /// The extras are trimmed and blank lines dropped, and a repeat of the TV's own DUID is left
    /// out.
    /// </summary>
    [Fact]
    public void Distributor_names_the_tv_first_then_each_extra_duid_once() =>
        Assert.Equal(new[] { "TV-1", "A", "B" },
            SamsungCertificateService.DistributorDuids("TV-1", " A \r\n\nB\nTV-1\n"));

    [Fact]
    public void Certificates_dated_ahead_are_waited_for_until_the_latest_start()
    {
        // Makes a self-signed certificate whose NotBefore lies the given number of minutes from
        // now.
        static X509Certificate2 Dated(int minutes) =>
            new CertificateRequest("CN=t", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.Now.AddMinutes(minutes), DateTimeOffset.Now.AddYears(1));
        var now = DateTime.Now;
        // When every certificate is already valid, there is nothing to wait for. With one dated 5
        // minutes ahead, the wait ends at that certificate's NotBefore.
        Assert.Null(CertificateValidity.WaitUntil(now, Dated(-1), Dated(-5)));
        var ahead = Dated(5);
        Assert.Equal(ahead.NotBefore, CertificateValidity.WaitUntil(now, Dated(-1), ahead));
    }
}
