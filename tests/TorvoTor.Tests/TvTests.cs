/*
 * Covers the subnet scan, the TV picker, choosing a TV, device info rows and the refused Pro
 * licence. It uses both fixture TVs and settings the fixture saved. Pure parsers and helpers for
 * TV descriptions, guide readiness and scan ranges are checked with fixed data. DevModeGuideTests
 * sits in the RunsAlone collection because it sets the shared desktop lifetime's main window and
 * switches Tv2's developer mode.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Microsoft.Extensions.DependencyInjection;
using TorvoTor.Extensions;
using TorvoTor.Helpers;
using TorvoTor.Models;
using TorvoTor.Services;
using TorvoTor.ViewModels;
using TorvoTor.Views;

namespace TorvoTor.Tests;

public class TvTests(StandInsFixture standIns)
{
    [AvaloniaFact]
    public async Task Scan_lists_both_tvs_a_typed_ip_is_chosen_and_shown()
    {
        // The fixture set ScanSubnet to "127.0.0". Only Tv1 reports an open debug port, and
        // results come in IP order.
        var devices = await NetworkScanner.ScanAsync(AppSettings.Default.ScanSubnet);
        Assert.Equal(new[] { (StandInsFixture.Tv1, true), (StandInsFixture.Tv2, false) },
            devices.Select(d => (d.IpAddress, d.DebugPortOpen)));
        Assert.Equal("QE55Q80B", devices[0].ModelName);

        var owner = new Window();
        owner.Show();
        var picker = new TvPickerWindow(devices, null, k => k.Localized());
        // The dialog task is held, not awaited, so the test can type into the open window.
        // Pressing Enter closes it and completes the task.
        var choice = picker.ShowDialog<TvPickerResult?>(owner);
        Assert.Equal(2, picker.Rows.Count);
        var box = picker.FindControl<TextBox>("IpBox")!;
        box.Text = StandInsFixture.Tv1;
        box.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        var result = await choice;
        // A typed IP makes the result manual even though it matches a listed TV.
        Assert.True(result!.IsManual);

        var vm = App.Services.GetRequiredService<MainWindowViewModel>();
        await vm.SelectTvAsync(result.Device!);
        // Choosing a TV saves its IP in the shared settings, which DevModeGuideTests later reads
        // as the chosen TV.
        Assert.Equal(StandInsFixture.Tv1, AppSettings.Default.TvIp);
        Assert.Equal("QE55Q80B", vm.TvModelName);
        Assert.True(vm.ChosenTvStatus.IsFound && vm.ChosenTvStatus.IsConnected);
        owner.Close();
    }

    [AvaloniaFact]
    public async Task Device_info_rows_come_from_rest_and_sdb_capability()
    {
        var vm = new DeviceInfoViewModel(StandInsFixture.Tv1, App.Services.GetRequiredService<SdbClient>());
        await vm.LoadCommand.ExecuteAsync(null);
        // ToDictionary throws if two rows share a label.
        var rows = vm.Rows.ToDictionary(r => r.Label, r => r.Value);
        Assert.Equal("QE55Q80B", rows["infoModel".Localized()]);
        Assert.Equal("lblOn".Localized(), rows["infoDeveloperMode".Localized()]);
        Assert.StartsWith("uuid:", rows["infoDuid".Localized()]);
        // This label is not localised: the raw capability key from sdb is used as it stands.
        Assert.Equal("6.5", rows["platform_version"]);
    }

    [AvaloniaFact]
    public async Task Pro_is_refused_by_the_licence_server_and_basic_stays()
    {
        var vm = App.Services.GetRequiredService<MainWindowViewModel>();
        // The licence server refuses, so the mode stays Basic, no Pro section opens and the
        // server's message shows in the status text.
        await vm.ToggleModeCommand.ExecuteAsync(null);
        Assert.True(vm.IsBasicMode);
        Assert.False(vm.IsProSection || vm.IsAnyProSection);
        Assert.Contains("no licence for this machine", vm.StatusText);
    }

    [Theory]
    [InlineData("""{"device":{"name":"[TV] Living room","modelName":"UE43RU7100","model":"19_MUSEL_UHD","OS":"Tizen","developerMode":"1","developerIP":"127.0.0.9","duid":"uuid:1"},"version":"2.0.25"}""", true, "127.0.0.9")]
    [InlineData("""{"name":"TV","device":{"modelName":"QE55Q80B","developerMode":"0","developerIP":"0.0.0.0"}}""", false, "0.0.0.0")]
    [InlineData("""{"id":"not a tv"}""", null, null)]
    public void Tv_description_is_parsed(string json, bool? developerMode, string? developerIp)
    {
        var info = TvApi.Parse(json);
        // JSON without a device object parses to null. A developerMode of "0" gives false.
        Assert.Equal(developerMode, info?.DeveloperMode);
        Assert.Equal(developerIp, info?.DeveloperIp);
        if (info is not null) Assert.NotEmpty(info.Name + info.ModelName);
    }

    [Theory]
    [InlineData(true, "127.0.0.1", "127.0.0.1", true)]
    [InlineData(true, "127.0.0.7", "127.0.0.1", false)]
    [InlineData(false, "127.0.0.1", "127.0.0.1", false)]
    [InlineData(true, "", "", false)]
    public void Guide_is_ready_only_with_developer_mode_on_for_this_machine(bool on, string developerIp, string localIp, bool ready)
    {
        var info = new TvInfo("TV", "M", "", "", "", "", on, developerIp, "", "", "", "", "");
        // Readiness needs developer mode on and developerIP equal to the local IP. Two empty
        // strings are equal yet not ready, and a null info is never ready.
        Assert.Equal(ready, DevModeGuideViewModel.IsReadyFor(info, localIp));
        Assert.False(DevModeGuideViewModel.IsReadyFor(null, localIp));
    }

    [Theory]
    [InlineData("127.0.0")]
    [InlineData(" 127.0.0. ")]
    [InlineData("127.0.0.0")]
    public void Scan_covers_hosts_1_to_254_of_the_set_24(string setting)
    {
        // Each spelling (trailing dot, spaces, a fourth ".0") gives one /24 range. Hosts .0 and
        // .255 are skipped, leaving 254.
        var hosts = NetworkScanner.Subnets(setting).SelectMany(NetworkScanner.Hosts).ToList();
        Assert.Equal(254, hosts.Count);
        Assert.Equal("127.0.0.1", hosts[0]);
        Assert.Equal("127.0.0.254", hosts[^1]);
    }
}

[Collection(typeof(RunsAlone))]
public class DevModeGuideTests(StandInsFixture standIns)
{
    [AvaloniaFact]
    public async Task Guide_cancel_keeps_the_chosen_tv_and_ready_continues_with_true()
    {
        // Tvs[1] is the TV at Tv2, whose developer mode starts off.
        var tv = standIns.Host.Tvs[1];
        var main = App.Services.GetRequiredService<MainWindowViewModel>();
        var owner = new Window();
        owner.Show();
        // With a main window set, the guide opens as a window owned by owner, which the loop below
        // looks for.
        TestApp.Lifetime.MainWindow = owner;
        var chosen = AppSettings.Default.TvIp;
        try
        {
            // Not awaited yet: selection waits for the guide, which has to be answered first. The
            // loop polls for at most 300 × 20 ms.
            var select = main.SelectTvAsync(new NetworkDevice(StandInsFixture.Tv2));
            for (var i = 0; i < 300 && owner.OwnedWindows.Count == 0; i++) await Task.Delay(20);
            var guide = (DevModeGuideViewModel)owner.OwnedWindows.OfType<DevModeGuideWindow>().Single().DataContext!;
            // Cancelling the guide leaves the saved TV and the busy flag unchanged.
            guide.SecondaryCommand.Execute(null);
            await select;
            Assert.Equal(chosen, AppSettings.Default.TvIp);
            Assert.False(main.IsBusy);

            var vm = new DevModeGuideViewModel(StandInsFixture.Tv2, await TvApi.GetInfoAsync(StandInsFixture.Tv2));
            Assert.False(vm.IsReady);
            Assert.Equal("127.0.0.1", vm.Steps.Single(s => s.IsCurrent).Command);
            // Turns developer mode on for the local IP, so the next CheckAsync finds the guide
            // ready.
            await tv.SetDeveloperModeAsync(true, vm.LocalIp);
            await vm.CheckAsync(silent: false);
            Assert.True(vm.IsReady);
            bool? finished = null;
            vm.Finished += ok => finished = ok;
            await vm.PrimaryCommand.ExecuteAsync(null);
            Assert.True(finished);
        }
        finally
        {
            TestApp.Lifetime.MainWindow = null;
            owner.Close();
            // Resets the main window the HeadlessApp cleared at start and turns Tv2's developer
            // mode off again for the other tests.
            await tv.SetDeveloperModeAsync(false, "");
        }
    }
}
