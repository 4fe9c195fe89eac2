/*
 * Drives the remote, installed-apps and toolbox view models against the TV that StandInsFixture
 * serves at Tv1. That TV, reached as Host.Tvs[0], records the keys it receives and keeps a list of
 * installed apps with a Running flag. Packages are put on it through sdb before the view models
 * load them. Replies arrive asynchronously, so checks on the TV or on UI lists poll through Until.
 * The static parsers for app lists, sdb answers and remote messages are checked with fixed
 * strings.
 */
using System.IO.Compression;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using TorvoTor.Models;
using TorvoTor.Remote;
using TorvoTor.Services;
using TorvoTor.ViewModels;
using TorvoTor.Views;
using static TorvoTor.Tests.StandInsFixture;

namespace TorvoTor.Tests;

/// <summary>
/// xUnit passes in the one assembly-wide fixture, which the assembly attribute registers. Tvs[0] is
/// the TV at Tv1, which the key test confirms by sending to Tv1 and reading Tvs[0].Keys.
/// </summary>
public class TvAppsTests(StandInsFixture standIns)
{
    /// <summary>
    /// Objects come from the App's own container, so a value set on one, such as TvContext.Device,
    /// is seen by the view models resolved after it.
    /// </summary>
    private static T Get<T>() where T : notnull => App.Services.GetRequiredService<T>();

    /// <summary>
    /// Waits at most 200 × 25 ms, about 5 s. The last Assert.True fails the test if the condition
    /// still does not hold.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++)
        {
            await Task.Delay(25);
            // The headless tests have no running dispatcher loop, so queued UI work, like list
            // updates after a reply, only runs when it is pumped here.
            Dispatcher.UIThread.RunJobs();
        }
        Assert.True(done());
    }

    /// <summary>Installs a signed-looking package with this id on the TV stand-in through sdb.</summary>
    private static async Task InstallAsync(string id, string name)
    {
        // ZipFile.Open in Create mode refuses an existing file, so a package left over from an
        // earlier run is deleted first. File.Delete does nothing if the file is missing.
        var path = Path.Combine(Path.GetTempPath(), id + ".wgt");
        File.Delete(path);
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            // The two empty signature entries only make the package look signed. The package
            // attribute is the first ten characters of the id, so "MyApP00001.MyApp" gives
            // "MyApP00001", and an id shorter than ten characters throws.
            foreach (var (entry, text) in new[] { ("author-signature.xml", ""), ("signature1.xml", ""), ("config.xml",
                $"<widget xmlns='http://www.w3.org/ns/widgets' xmlns:tizen='http://tizen.org/ns/widgets' version='1.0.0'>" +
                $"<tizen:application id='{id}' package='{id[..10]}'/><name>{name}</name></widget>") })
                using (var w = new StreamWriter(zip.CreateEntry(entry).Open())) w.Write(text);
        }
        Assert.True((await Get<SdbClient>().RunAsync(Tv1, "install", path)).Ok);
    }

    [AvaloniaFact]
    public async Task Remote_sends_keys_from_buttons_and_keyboard_and_is_disabled_without_a_tv()
    {
        var tv = Get<TvContext>();
        var vm = Get<RemoteViewModel>();
        tv.Device = null;
        await vm.ConnectCommand.ExecuteAsync(null);
        // With no TV chosen, connecting leaves the key command disabled.
        Assert.False(vm.SendKeyCommand.CanExecute("KEY_UP"));

        var keys = standIns.Host.Tvs[0].Keys;
        keys.Clear();
        tv.Device = new NetworkDevice(Tv1);
        await vm.ConnectCommand.ExecuteAsync(null);
        Assert.True(vm.IsConnected);
        // KEY_NOT_A_KEY is sent but is missing from the expected list, so keys the remote does not
        // know never reach the TV.
        foreach (var key in new[] { "KEY_UP", "KEY_5", "KEY_VOLUP", "KEY_NOT_A_KEY" }) await vm.SendKeyCommand.ExecuteAsync(key);
        foreach (var key in new[] { Key.Space, Key.D7, Key.Space, Key.A })
            await RemoteView.HandleKeyAsync(vm, new KeyEventArgs { Key = key, RoutedEvent = InputElement.KeyDownEvent }, null);

        // The keyboard keys trace to: the first Space gives KEY_PLAY, D7 gives KEY_7, the second
        // Space gives KEY_PAUSE, and A adds nothing.
        string[] expected = ["KEY_UP", "KEY_5", "KEY_VOLUP", "KEY_PLAY", "KEY_7", "KEY_PAUSE"];
        await Until(() => keys.Count >= expected.Length);
        Assert.Equal(expected, keys.ToArray());

        // The TV changes while the remote is still connecting to the one before: it ends on the TV chosen last.
        tv.Device = new NetworkDevice(Tv2);
        tv.Device = new NetworkDevice(Tv1);
        await vm.ConnectCommand.ExecuteAsync(null);
        // Both the view model and the shared remote client have to agree on the last TV chosen.
        Assert.Equal((true, Tv1), (vm.IsConnected, Get<SamsungRemoteClient>().Ip));
    }

    [AvaloniaFact]
    public async Task Installed_apps_are_grouped_run_stopped_debugged_and_uninstalled_where_allowed()
    {
        await InstallAsync("MyApP00001.MyApp", "My App");
        Get<TvContext>().Device = new NetworkDevice(Tv1);
        var vm = Get<InstalledAppsViewModel>();
        await vm.LoadCommand.ExecuteAsync(null);
        // The installed package lands in group 0 and YouTube in group 1.
        Assert.Equal(2, vm.Groups.Count);
        var mine = Assert.Single(vm.Groups[0].Apps, a => a.App.Id == "MyApP00001.MyApp").App;
        var youTube = Assert.Single(vm.Groups[1].Apps, a => a.App.Title == "YouTube").App;
        Assert.True(mine.CanUninstall);
        Assert.False(youTube.CanUninstall);
        var standIn = standIns.Host.Tvs[0];

        await vm.LaunchCommand.ExecuteAsync(mine);
        Assert.True(standIn.Find(mine.Id)!.Running);
        // Launching sets the TV's flag and also refreshes the row's Detail text.
        Assert.Equal("Running", vm.Groups[0].Apps.Single(a => a.App.Id == mine.Id).App.Detail);
        await vm.StopCommand.ExecuteAsync(mine);
        Assert.False(standIn.Find(mine.Id)!.Running);

        DebugConsoleViewModel? console = null;
        vm.OnRequestDebugConsole += c => console = c;
        await vm.DebugCommand.ExecuteAsync(mine);
        // The debug console reaches the test only through this event. The pattern requires the
        // launched app's id and a positive DevTools port.
        Assert.True(console is { AppId: "MyApP00001.MyApp", DevToolsPort: > 0 });

        // Uninstalling YouTube is refused with the reason in StatusText, and the app stays on the
        // TV.
        await vm.UninstallCommand.ExecuteAsync(youTube);
        Assert.Contains("cannot be uninstalled", vm.StatusText);
        Assert.NotNull(standIn.Find(youTube.Id));
        await vm.UninstallCommand.ExecuteAsync(mine);
        Assert.Null(standIn.Find(mine.Id));
        Assert.DoesNotContain(vm.Groups.SelectMany(g => g.Apps), a => a.App.Id == mine.Id);
    }

    [AvaloniaFact]
    public async Task Toolbox_lists_the_three_kinds_and_each_launch_button_starts_its_app()
    {
        await InstallAsync("ToOlbx0001.Notes", "Notes");
        await InstallAsync("AgEnTx0001.KeyAgent", "Key Agent");
        var window = new TvToolboxWindow(Tv1);
        window.Show();
        var vm = (TvToolboxViewModel)window.DataContext!;
        await Until(() => vm.AgentApps.Count > 0);
        // Among the system apps, the browser is flagged for caution and YouTube is not.
        Assert.Contains(vm.SystemApps, i => i.AppId == "org.tizen.browser" && i.IsCautionRequired);
        Assert.Contains(vm.SystemApps, i => i.Name == "YouTube" && !i.IsCautionRequired);

        var standIn = standIns.Host.Tvs[0];
        // Each tuple names the list control, the app id and the command property. The key agent
        // appears twice because its row has two launch commands.
        foreach (var (list, id, command) in new[] { ("AppsList", "ToOlbx0001.Notes", "LaunchAppCommand"),
            ("SystemAppsList", "3201907018807", "LaunchSystemAppCommand"), ("AgentAppsList", "AgEnTx0001.KeyAgent", "LaunchAgentAppCommand"),
            ("AgentAppsList", "AgEnTx0001.KeyAgent", "LaunchAgentAppControlCommand") })
        {
            // Clearing Running first means Until can only pass if this button started the app.
            standIn.Find(id)!.Running = false;
            var button = window.FindControl<ItemsControl>(list)!.GetVisualDescendants().OfType<Button>()
                .First(b => b.CommandParameter is ToolboxItem i && i.AppId == id && b.Command == typeof(TvToolboxViewModel).GetProperty(command)!.GetValue(vm));
            button.Command!.Execute(button.CommandParameter);
            await Until(() => standIn.Find(id)!.Running);
        }
        window.Close();
    }

    [Fact]
    public void Apps_are_read_from_vd_applist_blocks()
    {
        // Blocks are split at "====" and each key = value is trimmed. An empty title falls back to
        // the id, a block without app_tizen_id is dropped, and "applist end" is ignored.
        var apps = TvApps.ParseAppList("\tapp_tizen_id\t= org.tizen.browser\n\tapp_title\t= Internet\n\tapp_version = 6.5.0\n" +
            "\tapp_is_system = 1\n\tapp_running = 0\n====\napp_tizen_id = AbCdE12345.Hello\napp_title = \napp_running = 1\n" +
            "====\napp_title = no id\napplist end\n");
        Assert.Equal([new TvAppInfo("org.tizen.browser", "Internet", "6.5.0", true, false),
            new TvAppInfo("AbCdE12345.Hello", "AbCdE12345.Hello", "", false, true)], apps);
        // PackageId is the text before the first dot for AbCdE12345.Hello, but the browser keeps
        // its whole id.
        Assert.Equal(["org.tizen.browser", "AbCdE12345"], apps.Select(a => a.PackageId));
        Assert.Equal([true, false], apps.Select(a => a.IsPlatform));
    }

    [Theory]
    [InlineData(0, "... successfully launched pid = 4242 with debug 1 port: 40123\n", true, 40123, "")]
    [InlineData(0, "result: failed\n", false, null, "result: failed")]
    [InlineData(1, "uninstall failed[1, -1], reason: system app cannot be uninstalled\n", false, null, "system app cannot be uninstalled")]
    [InlineData(1, "error: cannot connect to 127.0.0.2:26101\n", false, null, "error: cannot connect to 127.0.0.2:26101")]
    public void Answers_of_the_TV_say_success_port_and_reason(int exit, string output, bool ok, int? port, string reason)
    {
        // Exit 0 with a launch line succeeds, and the port is read after "port:". Exit 0 with
        // "result: failed" still fails. For uninstall failures the reason is the text after
        // "reason: "; otherwise it is the trimmed line.
        var r = new SdbResult(exit, output);
        Assert.Equal(ok, TvApps.Succeeded(r));
        Assert.Equal(port, TvApps.ParseDebugPort(output));
        if (!ok) Assert.Equal(reason, TvApps.Reason(r));
    }

    [Theory]
    [InlineData("com.samsung.tv.remote-agent", "Remote", true)]
    [InlineData("AbCdE12345.Tube", "Tube Helper", true)]
    [InlineData("3201907018807", "YouTube", false)]
    public void Agent_apps_are_known_by_id_or_title(string id, string title, bool agent) =>
        Assert.Equal(agent, new TvAppInfo(id, title, "", false, false).IsAgent);

    [Fact]
    public void Remote_channel_messages_follow_the_TV_protocol()
    {
        Assert.Equal("ws://127.0.0.1:8001/api/v2/channels/samsung.remote.control?name=VG9ydm9Ub3I=",
            SamsungRemoteClient.ChannelUri(Tv1, "TorvoTor").ToString());
        Assert.Equal("""{"method":"ms.remote.control","params":{"Cmd":"Click","DataOfCmd":"KEY_UP","Option":"false","TypeOfRemote":"SendRemoteKey"}}""",
            SamsungRemoteClient.KeyMessage("KEY_UP"));
        Assert.Equal("ms.channel.connect", SamsungRemoteClient.EventOf("""{"event":"ms.channel.connect","data":{}}"""));
        Assert.Null(SamsungRemoteClient.EventOf("not json"));
        // Digit(0) has to be a known key, while KEY_FOO is not.
        Assert.True(SamsungRemoteKeys.IsKnown(SamsungRemoteKeys.Digit(0)) && !SamsungRemoteKeys.IsKnown("KEY_FOO"));
    }
}
