/*
 * Drives the settings view models and views, checking that each change is written through at once,
 * since every test re-reads the saved settings with AppSettings.Load and never calls a save. The
 * view model comes from App.Services on each access; Show opens content in a window and runs
 * pending UI jobs before the visual tree is searched. Further tests cover backup import and export
 * through a dialog service that returns a set path, the contribution form and its URLs, log
 * parsing and the log viewer, camera settings JSON and server URL checks.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using TorvoTor.Catalog;
using TorvoTor.Diagnostics;
using TorvoTor.Helpers;
using TorvoTor.Interfaces;
using TorvoTor.Models;
using TorvoTor.Packaging;
using TorvoTor.ViewModels;
using TorvoTor.Views;

namespace TorvoTor.Tests;

public class SettingsTests
{
    /// <summary>
    /// Resolved anew on each access; the tests read it once into a local.
    /// </summary>
    private static SettingsViewModel Vm => App.Services.GetRequiredService<SettingsViewModel>();
    private static ILocalizationService Loc => App.Services.GetRequiredService<ILocalizationService>();

    private static Window Show(object content)
    {
        var window = new Window { Content = content, Width = 1000, Height = 900 };
        window.Show();
        // Runs queued dispatcher jobs so layout and templates exist before tests look for controls
        // or text.
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    private static bool Shows(Window w, string text) => w.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text);

    [AvaloniaFact]
    public void Installing_switches_and_own_certificates_are_kept()
    {
        var vm = Vm;
        Directory.CreateDirectory(Path.Combine(AppSettings.DataFolder, "certificates"));
        var p12 = Path.Combine(AppSettings.DataFolder, "certificates", "mine.p12");
        // The file content does not matter; the certificate list only needs a .p12 named "mine" in
        // the certificates folder.
        File.WriteAllBytes(p12, [1]);
        vm.SelectPageCommand.Execute(vm.MoreRows[0]);
        vm.SelectPageCommand.Execute(vm.MainRows[0]);
        var app = vm.Application;
        app.UseOwnCertificate = true;
        app.SelectedCertificate = app.Certificates.Single(c => c.Name == "mine");
        app.DeletePrevious = true;
        app.KeepWgtFile = true;
        app.LaunchOnInstall = false;
        app.OwnCertificatePassword = "p12 secret";

        // Read from disk without any save call, so each setter above must already have written the
        // settings.
        var read = AppSettings.Load();
        Assert.Equal(("own", p12, "p12 secret", true, true, false), (read.CertificateType, read.OwnCertificatePath,
            read.OwnCertificatePassword, read.DeletePrevious, read.KeepWgtFile, read.LaunchOnInstall));
    }

    [AvaloniaFact]
    public void Each_app_editor_opens_and_keeps_its_values()
    {
        var vm = Vm;
        var window = Show(new SettingsView { DataContext = vm });
        Assert.Equal(["TizenTube", "Jellyfin", "TV app", "Camera PiP"], vm.AppRows.Select(r => r.Name));
        vm.OpenAppCommand.Execute(vm.AppRows[0]);
        Dispatcher.UIThread.RunJobs();
        Assert.NotEmpty(window.GetVisualDescendants().OfType<TizenTubeSettingsView>());
        var tube = (TizenTubeSettingsViewModel)vm.AppRows[0].Editor;
        tube.ServerUrl = "http://tube.local:8080";
        // "tube.local" has no scheme, so it is flagged and not saved; the read-back below still
        // has the previous valid URL.
        tube.ServerUrl = "tube.local";
        Assert.True(tube.HasValidationError);
        ((JellyfinSettingsViewModel)vm.AppRows[1].Editor).ServerUrl = "https://jf.local";
        var tv = (TvAppSettingsViewModel)vm.AppRows[2].Editor;
        // Two empty channels are added and the first, named "One", is moved down, giving the saved
        // order [empty, One].
        tv.Channels.Clear();
        tv.AddChannelCommand.Execute(null);
        tv.AddChannelCommand.Execute(null);
        tv.Channels[0].Name = "One";
        tv.MoveDownCommand.Execute(tv.Channels[0]);
        var cams = (CameraPipSettingsViewModel)vm.AppRows[3].Editor;
        // Five cameras are added, but only four are kept.
        for (var i = 0; i < 5; i++) cams.AddCameraCommand.Execute(null);
        cams.Cameras[0].Name = "Door";
        vm.OpenAppCommand.Execute(vm.AppIconsRow);
        Dispatcher.UIThread.RunJobs();
        Assert.NotEmpty(window.GetVisualDescendants().OfType<AppIconsView>());
        window.Close();

        // Read after the window is closed; the values must still hold.
        var read = AppSettings.Load();
        Assert.Equal(("http://tube.local:8080", "https://jf.local"), (read.TizenTubeServerUrl, read.JellyfinServerUrl));
        Assert.Equal("""[{"name":"","url":""},{"name":"One","url":""}]""", read.TvAppChannelsJson);
        var pip = CameraPipConfigInjector.ParseSettingsJson(read.CameraPipConfigJson);
        Assert.Equal((4, "Door"), (pip.Cameras.Count, pip.Cameras[0].Name));
    }

    [AvaloniaFact]
    public void German_switches_open_views_at_once_and_is_kept()
    {
        var vm = Vm;
        var window = Show(new SettingsView { DataContext = vm });
        vm.OpenAppCommand.Execute(vm.AppRows[0]);
        Dispatcher.UIThread.RunJobs();
        // The TizenTube view is already open, so the German texts checked below prove open views
        // switch language without reopening.
        vm.Application.SelectedLanguage = vm.Application.Languages.Single(l => l.Code == "de");
        Dispatcher.UIThread.RunJobs();
        try
        {
            Assert.True(Shows(window, "Eigenen Server verwenden") && Shows(window, "App-Anpassung") && vm.LblPerApp == "Pro App");
            Assert.Equal("Basis", App.Services.GetRequiredService<MainWindowViewModel>().LicenseLabel);
            Assert.Equal("de", AppSettings.Load().Language);
        }
        finally
        {
            // Switched back to English so later tests see English texts.
            vm.Application.SelectedLanguage = vm.Application.Languages.Single(l => l.Code == "en");
            window.Close();
        }
    }

    /// <summary>
    /// Dialog service whose save and open pickers both return Path; Path can be changed between
    /// calls, and the other dialogs do nothing.
    /// </summary>
    private sealed class PickedFiles(string path) : IDialogService
    {
        public string Path { get; set; } = path;
        public Task ShowContributeAppAsync() => Task.CompletedTask;
        public Task ShowLogViewerAsync() => Task.CompletedTask;
        public Task ShowErrorAsync(string message) => Task.CompletedTask;
        public Task<string?> PickSaveFileAsync(string suggestedName) => Task.FromResult<string?>(Path);
        public Task<string?> PickOpenFileAsync() => Task.FromResult<string?>(Path);
    }

    [AvaloniaFact]
    public async Task Backup_exports_imports_and_refuses_other_files()
    {
        var file = Path.Combine(TestApp.ConfigHome, "backup.json");
        var picked = new PickedFiles(file);
        var vm = new AppSettingsViewModel(Loc, picked);
        vm.TvDuids = "DUID-BACKUP";
        // Export writes the settings to the picked file and reports its path in BackupStatus.
        await vm.ExportBackupCommand.ExecuteAsync(null);
        Assert.Contains(file, vm.BackupStatus);
        vm.TvDuids = "changed";

        // A JSON file that is not a backup must be refused with the not-valid status.
        picked.Path = Path.Combine(TestApp.ConfigHome, "other.json");
        File.WriteAllText(picked.Path, """{"name": "not a backup"}""");
        await vm.ImportBackupCommand.ExecuteAsync(null);
        Assert.Equal(Loc.GetString("statusBackupNotValid"), vm.BackupStatus);

        // Importing the exported file restores the DUIDs both in the view model and on disk.
        picked.Path = file;
        await vm.ImportBackupCommand.ExecuteAsync(null);
        Assert.Equal(("DUID-BACKUP", "DUID-BACKUP"), (vm.TvDuids, AppSettings.Load().TvDuids));
        Assert.Contains(file, vm.BackupStatus);
    }

    [AvaloniaFact]
    public void Advanced_channel_token_and_duids_are_kept()
    {
        var app = Vm.Application;
        app.SelectedReleaseChannel = app.ReleaseChannels.Single(c => c.Value == "beta");
        // The spaces around the token are not kept in the saved value.
        app.GitHubToken = " ghp_test ";
        app.TvDuids = "ABC\nDEF";
        Assert.True(app.BetaUpdates);
        // The token is masked with '•' until IsTokenVisible is set, then shown with '\0'.
        Assert.Equal('•', app.TokenPasswordChar);
        app.IsTokenVisible = true;
        Assert.Equal('\0', app.TokenPasswordChar);
        var read = AppSettings.Load();
        Assert.Equal(("beta", true, "ghp_test", "ABC\nDEF"), (read.ReleaseChannel, read.BetaUpdates, read.GitHubToken, read.TvDuids));
        app.BetaUpdates = false;
    }

    [AvaloniaFact]
    public void Contribute_window_shows_fields_per_source_and_errors_under_fields()
    {
        var window = new ContributeAppWindow(Loc.GetString);
        window.Show();
        Assert.False(window.FindControl<StackPanel>("UrlRow")!.IsVisible);
        // Picking the third source shows the URL row, hidden by default.
        window.FindControl<ComboBox>("SourceBox")!.SelectedIndex = 2;
        Assert.True(window.FindControl<StackPanel>("UrlRow")!.IsVisible);
        window.FindControl<TextBox>("UrlBox")!.Text = "not a url";
        var send = window.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, window.PullRequestText));
        // Sending with an empty name and a malformed URL must show both errors under their fields
        // and keep the window open.
        send.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var nameError = window.FindControl<TextBlock>("NameError")!;
        Assert.True(nameError.IsVisible && nameError.Text == "Required.");
        Assert.Equal("Enter a full http or https address.", window.FindControl<TextBlock>("UrlError")!.Text);
        Assert.True(window.IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public void Log_viewer_reads_this_run_with_levels_filters_search_and_follows()
    {
        // FileLog.Start makes the Trace calls below go into this run's log file, which the viewer
        // lists first as "this session".
        FileLog.Start();
        Trace.TraceWarning("disk almost full");
        Trace.TraceError("install failed: {0}", "boom");
        Trace.WriteLine("routine line");
        var vm = new LogViewerViewModel(AppSettings.LogsFolder, Loc.GetString, Styles.DesignTheme.Brush);
        Assert.Equal(Loc.GetString("lblLogThisSession"), vm.Sessions[0].Name);
        // With ShowWarnings on, the last two rows are the warning and the error; the plain
        // Trace.WriteLine line is not among them.
        vm.ShowWarnings = true;
        Assert.Equal(["disk almost full", "install failed: boom"], vm.Rows.Select(r => r.Message).TakeLast(2));
        vm.ShowErrors = true;
        // "BOOM" matches "boom", so the search ignores case, and the shown text parses as one
        // error line.
        vm.Search = "BOOM";
        Assert.Equal(LogEntryLevel.Error, LogReader.Parse(vm.ShownText.Trim())!.Level);
        vm.ShowAll = true;
        vm.Search = "later";
        // Written after the viewer was built; Follow picks it up, and the "later" search leaves it
        // as the only row.
        Trace.TraceWarning("later warning");
        vm.Follow();
        Assert.Equal("later warning", Assert.Single(vm.Rows).Message);
    }

    /// <summary>
    /// Rows: the key of each error names the first field that fails for the source: a build needs a
    /// branch, a direct source needs an http(s) URL, a repo must be owner/name rather than a URL,
    /// and the output must be a .wgt.
    /// </summary>
    [Theory]
    [InlineData("release", "", "", null)]
    [InlineData("release", "", "name", "name")]
    [InlineData("build", "", "", "branch")]
    [InlineData("direct", "", "", "url")]
    [InlineData("direct", "ftp://x/a.wgt", "", "url")]
    [InlineData("direct", "https://x.org/a.wgt", "", null)]
    [InlineData("release", "", "repo", "repo")]
    [InlineData("release", "", "output_name", "output_name")]
    public void Contribution_is_checked_per_source(string source, string url, string spoil, string? error)
    {
        var app = new AppContribution
        {
            Name = "My App", Description = "d", Repo = "me/app", Source = source, Url = url, OutputName = "App.wgt", License = "MIT"
        };
        if (spoil == "name") app.Name = " ";
        if (spoil == "repo") app.Repo = "https://github.com/me/app";
        if (spoil == "output_name") app.OutputName = "App.zip";
        Assert.Equal(error is null ? [] : [error], app.Validate().Keys);
    }

    [Fact]
    public void Contribution_urls_carry_the_entry()
    {
        var app = new AppContribution { Name = "Für & Dich", Description = "d", Repo = "me/app", Source = "build", Branch = "dev", OutputName = "A.wgt", License = "MIT" };
        // The JSON entry travels in the URL query, so it is unescaped before its content is
        // checked.
        var pr = Uri.UnescapeDataString(app.PullRequestUrl);
        // The filename comes from the name with "ü" made "u", "&" dropped and spaces joined by a
        // dash: "Für & Dich" gives fur-dich.json.
        Assert.StartsWith("https://github.com/TorvoTor/tizen-community-packages/new/main/packages?filename=fur-dich.json&value=", app.PullRequestUrl);
        Assert.Contains("\"name\": \"Für & Dich\"", pr);
        Assert.Contains("\"branch\": \"dev\"", pr);
        Assert.DoesNotContain("\"url\"", pr);
        Assert.Contains("issues/new?title=Add%20F%C3%BCr%20%26%20Dich&body=", app.IssueUrl);
    }

    [Theory]
    [InlineData("2026-01-02 03:04:05.678 [WARN] w", LogEntryLevel.Warning)]
    [InlineData("2026-01-02 03:04:05.678 [ERROR] e", LogEntryLevel.Error)]
    [InlineData("2026-01-02 03:04:05.678 [INFO] i", LogEntryLevel.Info)]
    [InlineData("2026-01-02 03:04:05.678 [DEBUG] d", LogEntryLevel.Debug)]
    [InlineData("   at Stack.Frame()", null)]
    public void Log_lines_parse_and_write_back_with_their_level(string line, LogEntryLevel? level)
    {
        // Lines without a timestamp and level, such as stack frames, parse to null; parsed lines
        // must write back unchanged.
        var entry = LogReader.Parse(line);
        Assert.Equal(level, entry?.Level);
        if (entry is not null) Assert.Equal(line, LogReader.ToText([entry]).TrimEnd());
    }

    [Fact]
    public void Log_sessions_are_newest_first_with_their_start_and_continued_lines()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // Session start times come from the file names, and an empty file is still listed as a
        // session.
        File.WriteAllText(Path.Combine(dir, "torvotor-20260101-100000-000.log"), "2026-01-01 10:00:00.000 [ERROR] bad\n   at Frame()\n");
        File.WriteAllText(Path.Combine(dir, "torvotor-20260301-100000-000.log"), "");
        var sessions = LogReader.Sessions(dir);
        // Newest first: the March file before the January one.
        Assert.Equal([new DateTime(2026, 3, 1, 10, 0, 0), new DateTime(2026, 1, 1, 10, 0, 0)], sessions.Select(s => s.Started));
        Assert.Equal("bad\n   at Frame()", Assert.Single(LogReader.Read(sessions[1].Path)).Message);
    }

    [Fact]
    public void Camera_settings_round_trip_through_json_with_at_most_four()
    {
        // Five cameras go in and only the first four come back.
        var cameras = Enumerable.Range(1, 5).Select(i => new CameraPipCamera("Cam" + i, "rtsp://c" + i, "")).ToList();
        var read = CameraPipConfigInjector.ParseSettingsJson(CameraPipConfigInjector.ToJson(new CameraPipSettings(cameras, "overlay", false)));
        Assert.Equal(cameras.Take(4), read.Cameras);
        Assert.Equal(("overlay", false), (read.MosaicStyle, read.Sound));
        // Broken JSON gives the defaults: no cameras, "tiled" style and sound on.
        var bad = CameraPipConfigInjector.ParseSettingsJson("{bad");
        Assert.Equal((0, "tiled", true), (bad.Cameras.Count, bad.MosaicStyle, bad.Sound));
    }

    /// <summary>
    /// Rows: an empty URL is accepted; otherwise an http or https scheme with a host is needed.
    /// </summary>
    [Theory]
    [InlineData("", true)]
    [InlineData("http://192.0.2.1:8080", true)]
    [InlineData("https://tube.example.com/path", true)]
    [InlineData("tube.example.com", false)]
    [InlineData("ftp://tube.example.com", false)]
    [InlineData("http://", false)]
    public void Server_url_validation(string url, bool valid) =>
        Assert.Equal(valid, TizenTubeSettingsViewModel.UrlError(url) is null);
}
