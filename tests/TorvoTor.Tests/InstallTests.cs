/*
 * Drives InstallService end to end against the StandInsFixture TV and download host, and checks
 * the user-field validation, package injection and widget signing beneath it. UseOwnCertificate
 * and Installing write into the shared AppSettings.Default before each install, so every install
 * test sets both up first. UI tests start InstallAsync without awaiting it, poll with Until for
 * the dialog it opens, press its buttons, and only then await the result. Verify re-checks each
 * written signature file with SignedXml and returns its reference URIs, so the order of signed
 * files can be compared.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.Json;
using System.Xml;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using TorvoTor.Catalog;
using TorvoTor.Certificate;
using TorvoTor.Extensions;
using TorvoTor.Helpers;
using TorvoTor.Models;
using TorvoTor.Packaging;
using TorvoTor.Services;
using TorvoTor.Views;

namespace TorvoTor.Tests;

public class InstallTests(StandInsFixture standIns)
{
    /// <summary>
    /// Download URL prefix for the release assets the host serves; each test appends app, tag and
    /// file name.
    /// </summary>
    private const string Download = StandInsFixture.Services + "/github/download/community/";

    /// <summary>
    /// Required field whose value must be at least eight ASCII letters or digits; shared by the
    /// install dialog test and the validation theory.
    /// </summary>
    private static readonly UserSettingsField ApiKey = new("api_key", "API key", true, "", "^[A-Za-z0-9]{8,}$");

    /// <summary>A made-up own certificate saved as .p12 in the data folder and chosen in the settings.</summary>
    private static X509Certificate2Collection UseOwnCertificate(string name)
    {
        using var key = RSA.Create(2048);
        // The validity starts a day back, so the certificate is already valid when the install
        // signs with it.
        using var certificate = new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        // The .p12 goes under AppSettings.DataFolder, which is created first in case it does not
        // exist yet.
        var path = Path.Combine(Directory.CreateDirectory(AppSettings.DataFolder).FullName, name + ".p12");
        File.WriteAllBytes(path, certificate.Export(X509ContentType.Pkcs12, "secret"));
        var settings = AppSettings.Default;
        (settings.CertificateType, settings.OwnCertificatePath, settings.OwnCertificatePassword) = ("own", path, "secret");
        // Each call makes a fresh RSA key, so two different names give two different authors,
        // which the replacement theory relies on.
        return WidgetSigner.Load(path, "secret");
    }

    /// <summary>
    /// Sets the four install switches on the shared default settings that InstallService reads.
    /// </summary>
    private static void Installing(bool deletePrevious, bool tryOverwrite, bool launch, bool keep)
    {
        var s = AppSettings.Default;
        (s.DeletePrevious, s.TryOverwrite, s.LaunchOnInstall, s.KeepWgtFile) = (deletePrevious, tryOverwrite, launch, keep);
    }

    /// <summary>
    /// Polls every 50 ms, 300 times (about 15 seconds), until find returns non-null, then throws
    /// TimeoutException.
    /// </summary>
    private static async Task<T> Until<T>(Func<T?> find) where T : class
    {
        for (var i = 0; i < 300; i++)
        {
            if (find() is { } found) return found;
            await Task.Delay(50);
        }
        throw new TimeoutException();
    }

    [AvaloniaFact]
    public async Task Installs_an_app_asking_its_fields_with_an_own_certificate()
    {
        UseOwnCertificate("own-fields");
        // tryOverwrite stays on so a copy installed earlier by this author does not stop the
        // install; launch and keep are checked below.
        Installing(deletePrevious: false, tryOverwrite: true, launch: true, keep: true);
        var main = App.CreateMainWindow();
        main.Show();
        var app = new CatalogApp
        {
            Name = "Fields App", Repo = "community/fieldsapp", OutputName = "FieldsApp.wgt",
            UserSettings = new("", [ApiKey, new("server", "Server", false, "https://example.org")])
        };
        var service = App.Services.GetRequiredService<InstallService>();
        service.DialogOwner = main;
        // Not awaited yet: the install stops at the user settings dialog and waits for it to be
        // answered.
        var install = service.InstallAsync(StandInsFixture.Tv1, app, new Asset("FieldsApp.wgt", Download + "fieldsapp/v1.0.0/FieldsApp.wgt", 0));

        // The dialog is opened as a window owned by main, which is why DialogOwner is set before
        // the install starts.
        var window = await Until(() => main.OwnedWindows.OfType<UserSettingsWindow>().FirstOrDefault());
        var submit = window.GetVisualDescendants().OfType<Button>().First(b => b.Classes.Contains("primary"));
        submit.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The first submit has an empty required API key, so the field error must show and the
        // dialog must stay open.
        var error = window.GetVisualDescendants().OfType<TextBlock>().First(t => t.Classes.Contains("fielderror"));
        Assert.True(error.IsVisible && window.IsVisible);
        Assert.Contains("API key", error.Text);
        // The first TextBox is the API key field, the first field in the list; "abcd1234" has
        // exactly eight characters and matches the pattern.
        window.GetVisualDescendants().OfType<TextBox>().First().Text = "abcd1234";
        submit.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        var result = await install;
        // Cleared before main is closed at the end, so the shared service keeps no reference to a
        // closed window.
        service.DialogOwner = null;
        Assert.True(result.Success, result.Message);
        Assert.Equal("FieLdsA008.FieldsApp", result.AppId);
        var list = await new SdbClient().RunAsync(StandInsFixture.Tv1, "shell", "0", "vd_applist");
        Assert.Contains("app_tizen_id = FieLdsA008.FieldsApp", list.Output);
        // LaunchOnInstall was on, so the TV reports the new app as running.
        Assert.True(standIns.Host.Tvs[0].Find(result.AppId!)!.Running);
        // KeepWgtFile was on, so the signed package was saved under packages in the data folder,
        // with the entered value injected into its user settings file.
        var kept = WidgetPackage.Read(File.ReadAllBytes(Path.Combine(AppSettings.DataFolder, "packages", "FieldsApp.wgt")));
        Assert.Contains("\"abcd1234\"", Encoding.UTF8.GetString(kept.Files[PackageInjector.UserSettingsFile]));
        Assert.Equal("abcd1234", UserSettingsStore.Load(result.AppId)["api_key"]);
        main.Close();
    }

    [AvaloniaFact]
    public async Task Update_installs_the_catalogs_newer_release()
    {
        UseOwnCertificate("own-update");
        Installing(deletePrevious: true, tryOverwrite: true, launch: false, keep: false);
        var service = App.Services.GetRequiredService<InstallService>();
        var hello = new CatalogApp { Name = "Hello TV", Repo = "community/hello-tv", OutputName = "HelloTv.wgt" };
        // deletePrevious is on so the first install succeeds whatever an earlier test left on the
        // TV.
        Assert.True((await service.InstallAsync(StandInsFixture.Tv1, hello, new Asset("HelloTv.wgt", Download + "hello-tv/v1.0.0/HelloTv.wgt", 0))).Success);

        // The catalog has a 1.1.0 release of the installed 1.0.0; once it is installed,
        // NewerVersion returns null.
        Assert.Equal("1.1.0", service.NewerVersion("HeLLoTv001.HelloTv", "1.0.0"));
        var result = await service.UpdateAsync(StandInsFixture.Tv1, "HeLLoTv001.HelloTv");

        Assert.True(result.Success, result.Message);
        Assert.Equal("1.1.0", standIns.Host.Tvs[0].Find("HeLLoTv001.HelloTv")!.Version);
        Assert.Null(service.NewerVersion("HeLLoTv001.HelloTv", "1.1.0"));
        // An update of org.tizen.browser must fail.
        Assert.False((await service.UpdateAsync(StandInsFixture.Tv1, "org.tizen.browser")).Success);
    }

    [AvaloniaTheory]
    [InlineData(false, false, false)]
    [InlineData(false, true, true)]
    [InlineData(true, false, true)]
    public async Task Another_authors_version_on_the_TV_is_replaced_only_as_set(bool deletePrevious, bool tryOverwrite, bool installed)
    {
        var service = App.Services.GetRequiredService<InstallService>();
        var hello = new CatalogApp { Name = "Hello TV" };
        var asset = new Asset("HelloTv.wgt", Download + "hello-tv/v1.0.0/HelloTv.wgt", 0);
        UseOwnCertificate("author-a");
        // The first install as author A deletes any previous copy, so it succeeds whatever is on
        // the TV.
        Installing(deletePrevious: true, tryOverwrite: false, launch: false, keep: false);
        Assert.True((await service.InstallAsync(StandInsFixture.Tv1, hello, asset)).Success);

        UseOwnCertificate("author-b");
        // Rows: with neither switch the TV refuses the other author's package; either overwriting
        // or deleting the previous copy lets it install.
        Installing(deletePrevious, tryOverwrite, launch: false, keep: false);
        var result = await service.InstallAsync(StandInsFixture.Tv1, hello, asset);

        Assert.Equal(installed, result.Success);
        if (!installed) Assert.Contains("Author certificate not match", result.Message);
    }

    [AvaloniaFact]
    public async Task Own_certificate_with_a_wrong_password_fails_with_its_reason()
    {
        UseOwnCertificate("own-password");
        // The .p12 was written with "secret", so loading it with "wrong" fails and the install
        // must say why.
        AppSettings.Default.OwnCertificatePassword = "wrong";
        var result = await App.Services.GetRequiredService<InstallService>().InstallAsync(StandInsFixture.Tv1,
            new CatalogApp { Name = "Hello TV" }, new Asset("HelloTv.wgt", Download + "hello-tv/v1.0.0/HelloTv.wgt", 0));
        Assert.False(result.Success);
        Assert.Contains("password", result.Message);
    }

    /// <summary>
    /// Rows: a required empty value is Missing; "short" has five characters and fails the pattern;
    /// surrounding spaces do not count against the pattern; an optional empty value passes.
    /// </summary>
    [Theory]
    [InlineData(true, "", UserSettingsStore.Missing)]
    [InlineData(true, "short", UserSettingsStore.Invalid)]
    [InlineData(true, " abcd1234 ", null)]
    [InlineData(false, "", null)]
    public void User_fields_are_checked(bool required, string value, string? problem) =>
        Assert.Equal(problem, UserSettingsStore.Validate(ApiKey with { Required = required }, value));

    /// <summary>
    /// Each app key must write its own config file from the customized settings into the package.
    /// </summary>
    [Theory]
    [InlineData("tizentube", "tizentube.json", "\"serverUrl\":\"http://tube.local\"")]
    [InlineData("jellyfin", "jellyfin.json", "\"serverUrl\":\"http://jelly.local\"")]
    [InlineData("tvapp", "tvapp.json", "\"channels\":[{\"name\":\"One\"")]
    [InlineData("camerapip", CameraPipConfigInjector.FileName, "\"mosaicStyle\":\"overlay\"")]
    public void Per_app_settings_go_into_that_apps_package(string key, string file, string expected)
    {
        var package = Package();
        PackageInjector.Inject(package, key, new Dictionary<string, string>(), Customized());
        Assert.Contains(expected, Encoding.UTF8.GetString(package.Files[file]));
        // The only change to the file list is the one added file, and the keys stay in ordinal
        // order.
        Assert.Equal(Package().Files.Keys.Append(file).Order(StringComparer.Ordinal), package.Files.Keys);
    }

    [Fact]
    public void Signatures_cover_every_file_of_the_package_with_sha256_digests()
    {
        var package = Package();
        PackageInjector.Inject(package, "", new Dictionary<string, string> { ["api_key"] = "abcd1234" }, Customized());
        // Inject replaced the icon named in config.xml with the bytes of AppIconPath from
        // Customized.
        Assert.Equal("NEWICON", Encoding.ASCII.GetString(package.Files["img/my icon.png"]));
        var files = package.Files.Keys.ToList();
        WidgetSigner.Sign(package, UseOwnCertificate("signer-author"), UseOwnCertificate("signer-distributor"));

        var author = Verify(package, WidgetSigner.AuthorFile, "AuthorSignature", "role-author");
        // The author signature references every file in the package's key order, with names
        // URI-escaped, then the "#prop" properties element last; the space in the icon name
        // becomes %20.
        Assert.Equal([.. files.Select(WidgetSigner.Escape), "#prop"], author);
        Assert.Contains("img/my%20icon.png", author);
        var distributor = Verify(package, WidgetSigner.DistributorFile, "DistributorSignature", "role-distributor");
        // The distributor signature also covers the author signature file, placed in ordinal order
        // among the others.
        Assert.Equal([.. files.Append(WidgetSigner.AuthorFile).Order(StringComparer.Ordinal).Select(WidgetSigner.Escape), "#prop"], distributor);
    }

    /// <summary>Checks the signature with SignedXml (each file reference fed the file's bytes, as SignedXml resolves no
    /// relative URIs) and each file's SHA-256 digest; returns the reference URIs.</summary>
    private static List<string> Verify(WidgetPackage package, string file, string id, string role)
    {
        var document = new XmlDocument { PreserveWhitespace = true };
        document.Load(new MemoryStream(package.Files[file]));
        Assert.Equal(id, document.DocumentElement!.GetAttribute("Id"));
        Assert.Contains("http://www.w3.org/ns/widgets-digsig#" + role, document.OuterXml);
        var signed = new SignedXml(document);
        signed.LoadXml(document.DocumentElement);
        signed.SafeCanonicalizationMethods.Add(WidgetSigner.C14N11);
        // Private Reference fields are set by reflection so CheckSignature digests the given
        // stream instead of resolving the relative URI.
        var target = typeof(Reference).GetField("_refTarget", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var type = typeof(Reference).GetField("_refTargetType", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var references = signed.SignedInfo!.References.Cast<Reference>().ToList();
        // "#prop" points at an element inside the signature document itself, so SignedXml resolves
        // it without help.
        foreach (var reference in references.Where(r => r.Uri != "#prop"))
        {
            var bytes = package.Files[Uri.UnescapeDataString(reference.Uri!)];
            Assert.Equal(SHA256.HashData(bytes), reference.DigestValue);
            target.SetValue(reference, new MemoryStream(bytes));
            type.SetValue(reference, Enum.ToObject(type.FieldType, 0));
        }
        Assert.Equal(SignedXml.XmlDsigRSASHA256Url, signed.SignatureMethod);
        Assert.True(signed.CheckSignature());
        return references.Select(r => r.Uri!).ToList();
    }

    /// <summary>
    /// The icon path contains a space so the signing test can check URI escaping; the icon bytes
    /// are replaced by Inject.
    /// </summary>
    private static WidgetPackage Package()
    {
        var package = new WidgetPackage();
        package.Files["config.xml"] = Encoding.UTF8.GetBytes("<widget xmlns=\"http://www.w3.org/ns/widgets\" xmlns:tizen=\"http://tizen.org/ns/widgets\" version=\"1.0.0\">"
            + "<tizen:application id=\"Abc0123456.Test\" package=\"Abc0123456\"/><icon src=\"img/my icon.png\"/></widget>");
        package.Files["index.html"] = "<html></html>"u8.ToArray();
        package.Files["img/my icon.png"] = "OLDICON"u8.ToArray();
        return package;
    }

    private static AppSettings Customized()
    {
        // A temp file holding "NEWICON" becomes the custom app icon injected into the package.
        var icon = Path.GetTempFileName();
        File.WriteAllText(icon, "NEWICON");
        return new AppSettings
        {
            TizenTubeEnabled = true, TizenTubeServerUrl = "http://tube.local", JellyfinServerUrl = "http://jelly.local",
            TvAppChannelsJson = JsonSerializer.Serialize(new[] { new { name = "One", url = "http://one.local" } }),
            CameraPipConfigJson = "{\"cameras\":[{\"name\":\"Door\",\"videoUrl\":\"rtsp://door\"}],\"mosaicStyle\":\"overlay\"}",
            AppIconPath = icon
        };
    }
}

/// <summary>
/// Changes the certificate type on the shared default settings, so it runs in its own collection
/// and restores "own" in finally.
/// </summary>
[Collection(typeof(RunsAlone))]
public class SamsungInstallTests
{
    [AvaloniaFact]
    public async Task Cancelling_the_samsung_sign_in_cancels_the_install()
    {
        // Forcing the Samsung sign-in makes the install open the sign-in window instead of using a
        // stored certificate.
        var settings = AppSettings.Default;
        (settings.CertificateType, settings.ForceSamsungLogin) = ("samsung", true);
        var certificates = App.Services.GetRequiredService<SamsungCertificateService>();
        try
        {
            var install = App.Services.GetRequiredService<InstallService>().InstallAsync(StandInsFixture.Tv1, new CatalogApp { Name = "Hello TV" },
                new Asset("HelloTv.wgt", StandInsFixture.Services + "/github/download/community/hello-tv/v1.0.0/HelloTv.wgt", 0));
            // Waits up to 500 × 20 ms, 10 seconds, for the sign-in window, then closes it as a
            // user would.
            for (var i = 0; i < 500 && certificates.Window is null; i++) await Task.Delay(20);
            certificates.Window!.Close();
            var result = await install;
            Assert.Equal("installCancelled".Localized(), result.Message);
        }
        finally
        {
            (settings.CertificateType, settings.ForceSamsungLogin) = ("own", false);
        }
    }
}
