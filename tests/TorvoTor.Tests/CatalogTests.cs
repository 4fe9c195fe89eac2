using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using TorvoTor.Catalog;
using TorvoTor.Helpers;
using TorvoTor.Interfaces;
using TorvoTor.Models;
using TorvoTor.Services;
using TorvoTor.ViewModels;
using TorvoTor.Views;

namespace TorvoTor.Tests;

public class CatalogTests(StandInsFixture standIns)
{
    /// <summary>
    /// Runs queued UI-thread jobs and then waits 20 ms, up to 500 times (at least 10 s), so
    /// view-model work posted to the dispatcher can finish. It then asserts the condition, so a
    /// timeout fails the test instead of hanging.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 500 && !done(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        Assert.True(done());
    }

    [AvaloniaFact]
    public async Task Catalog_grouped_with_counts_show_all_filter_and_badges()
    {
        Assert.NotNull(standIns.Host);
        var vm = App.Services.GetRequiredService<MainWindowViewModel>();
        await vm.EnsureReleasesLoadedAsync();
        Assert.True(vm.IsCatalogBuilt);
        Assert.False(vm.IsCatalogIncomplete);
        // Groups follow the fixed category order. Apps whose category is not one of the known ones
        // land in Other.
        Assert.Equal(["Media", "Games", "Tools", "Other"], vm.CatalogGroups.Select(g => g.Title));
        var tools = vm.CatalogGroups.Single(g => g.Category == "tools");
        // The Tools group holds 5 apps but shows only GroupPreviewRows of them, so HasMore is
        // true.
        Assert.Equal("5", tools.CountText);
        Assert.True(tools.HasMore);
        Assert.Equal(MainWindowViewModel.GroupPreviewRows, tools.Rows.Count);

        vm.ShowAllCommand.Execute(tools);
        // Reads the group again from CatalogGroups, so the assertions check what the view model
        // exposes after Show all.
        tools = vm.CatalogGroups.Single(g => g.Category == "tools");
        Assert.False(tools.HasMore);
        Assert.Equal(5, tools.Rows.Count);
        Assert.True(tools.Rows.Single(r => r.Name == "Root App").IsRoot);
        Assert.True(vm.CatalogGroups.SelectMany(g => g.Rows).Single(r => r.Name == "Adult App").IsAdult);
        var fields = tools.Rows.Single(r => r.Name == "Fields App").App.UserSettings!;
        Assert.Equal(["api_key", "server"], fields.Fields.Select(f => f.Key));
        Assert.True(fields.Fields[0].Required);
        Assert.Equal("^[A-Za-z0-9]{8,}$", fields.Fields[0].Pattern);

        // The filter ignores case ("JELLY" finds Jellyfin) and drops groups left empty, leaving
        // one group with one row.
        vm.KeywordFilter = "JELLY";
        Assert.Equal("Jellyfin", Assert.Single(Assert.Single(vm.CatalogGroups).Rows).Name);
        // Clears the filter because the view model is a shared singleton, and later tests would
        // otherwise see a filtered catalog.
        vm.KeywordFilter = string.Empty;
    }

    [AvaloniaFact]
    public async Task App_sheet_loads_screenshot_and_assets_keeps_toggles_and_returns_the_chosen_asset()
    {
        var catalog = App.Services.GetRequiredService<CatalogService>();
        var localization = App.Services.GetRequiredService<ILocalizationService>();
        var apps = (await catalog.GetCatalogAsync()).Apps;
        var vm = new AppDetailViewModel(apps.Single(a => a.Name == "Hello TV"), catalog, localization);
        Assert.Equal(new Uri("https://github.com/community/hello-tv"), vm.SourceUri);
        Assert.Equal("Stand-in Dev", vm.Developer);
        Assert.False(vm.HasWarning);
        Assert.True(new AppDetailViewModel(apps.Single(a => a.Name == "Root App"), catalog, localization).HasWarning);

        var owner = new Window();
        owner.Show();
        var window = new AppDetailWindow(vm);
        // The dialog task completes only when the window closes, with the asset chosen there. It
        // is awaited at the end, after the Install click.
        var chosen = window.ShowDialog<Asset?>(owner);
        // The screenshot and the release assets load asynchronously after the window opens.
        await Until(() => vm.HasScreenshot && vm.Assets.Count > 0);
        Assert.Equal(["HelloTv.wgt"], vm.Assets.Select(a => a.Name));
        vm.ShowAllAssets = true;
        // Turning on ShowAllAssets adds non-.wgt files such as source.txt, in the same order.
        Assert.Equal(["HelloTv.wgt", "source.txt"], vm.Assets.Select(a => a.Name));

        vm.ToggleFavoriteCommand.Execute(null);
        vm.AutoUpdate = true;
        // AppSettings.Load reads the saved settings, which proves the favourite and auto-update
        // toggles were written out and not only held in memory.
        Assert.Contains("Hello TV", AppSettings.Load().Favorites);
        Assert.Contains("Hello TV", AppSettings.Load().AutoUpdateApps);
        Assert.Equal("★", vm.FavoriteGlyph);

        var install = window.FindControl<Button>("InstallButton")!;
        // Install stays disabled until an asset is selected.
        Assert.False(install.IsEnabled);
        vm.SelectedAsset = vm.Assets[0];
        Assert.True(install.IsEnabled);
        install.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal("HelloTv.wgt", (await chosen)!.Name);
        owner.Close();
    }

    [AvaloniaFact]
    public async Task Update_check_shows_the_dialog_downloads_the_update_and_hands_it_on()
    {
        var settings = App.Services.GetRequiredService<SettingsViewModel>();
        var updates = App.Services.GetRequiredService<UpdateService>();
        string? opened = null;
        // Replaces the hook that would open the downloaded file, so nothing is launched and the
        // path it receives can be checked.
        UpdateService.OpenFile = file => opened = file;
        // This task is not awaited yet, because the check waits on the dialog. Until polls for the
        // dialog to appear.
        var check = settings.CheckForUpdatesCommand.ExecuteAsync(null);
        await Until(() => updates.OpenDialog is not null);
        var dialog = updates.OpenDialog!.ViewModel;
        Assert.Equal(AppSettings.Default.AppVersion, dialog.CurrentVersion);
        Assert.Equal("9.0.0", dialog.NewVersion);
        Assert.Contains("Faster scans", dialog.ReleaseNotes);

        dialog.DownloadAndInstallCommand.Execute(null);
        // The check completes only after the download finishes and the file has been handed to
        // OpenFile.
        await check;
        var path = Path.Combine(AppSettings.DataFolder, "updates", "TorvoTor-9.0.0-linux-x64.zip");
        Assert.True(File.Exists(path));
        Assert.Equal(path, opened);
        Assert.Contains(path, settings.UpdateStatus);
        Assert.Null(updates.OpenDialog);
    }

    [AvaloniaFact]
    public async Task Catalog_that_fails_to_load_warns_and_is_loaded_on_the_next_try()
    {
        // Uses a fresh view model instead of the shared singleton, so its failed load cannot leak
        // into other tests.
        var vm = ActivatorUtilities.CreateInstance<MainWindowViewModel>(App.Services);
        var url = AppSettings.Default.CatalogUrl;
        AppSettings.Default.CatalogUrl = StandInsFixture.Services + "/missing.json";
        try { await vm.EnsureReleasesLoadedAsync(); }
        finally { AppSettings.Default.CatalogUrl = url; }
        Assert.True(vm.IsCatalogIncomplete);
        Assert.False(vm.IsCatalogBuilt);
        await vm.EnsureReleasesLoadedAsync();
        Assert.True(vm.IsCatalogBuilt);
    }

    [Fact]
    public void Catalog_groups_in_category_order_sorted_by_name_and_filters_name_or_description()
    {
        CatalogApp A(string name, string category, string description = "") => new() { Name = name, Category = category, Description = description };
        var apps = new[] { A("Zed", "tools"), A("Alpha", "weird", "A player"), A("Beta", "media", "Video PLAYER"), A("Ant", "tools") };

        var groups = MainWindowViewModel.GroupCatalog(apps, "").ToList();
        // "weird" is not a known category and falls into "other". Categories with no apps (games
        // here) give no group.
        Assert.Equal(["media", "tools", "other"], groups.Select(g => g.Key));
        Assert.Equal(["Ant", "Zed"], groups[1].Select(a => a.Name));
        // The filter is trimmed and matched without case against the description. Beta (media)
        // comes before Alpha (other) because groups keep category order.
        Assert.Equal(["Beta", "Alpha"], MainWindowViewModel.GroupCatalog(apps, " player ").SelectMany(g => g).Select(a => a.Name));
    }

    [Fact]
    public void Sheet_lists_wgt_packages_unless_show_all()
    {
        // Matching goes by final extension without case: "a.WGT" is shown, and "b.wgt.zip" is
        // hidden because it ends in .zip.
        Asset[] assets = [new("a.WGT", "u", 1), new("notes.txt", "u", 1), new("b.wgt.zip", "u", 1)];
        Assert.Equal(["a.WGT"], AppDetailViewModel.VisibleAssets(assets, false).Select(a => a.Name));
        Assert.Equal(3, AppDetailViewModel.VisibleAssets(assets, true).Count());
    }

    /// <summary>
    /// Examples: a "v" prefix is ignored, a missing patch counts as 0 and "+build" is ignored.
    /// 1.10.0 &gt; 1.9.9 numerically, a prerelease is below its release, beta.10 &gt; beta.2, and
    /// 1.4.0rc1 ranks above 1.4.0-beta2. Math.Sign is used because only the sign of the result is
    /// fixed.
    /// </summary>
    [Theory]
    [InlineData("v1.4.0", "1.4.0", 0)]
    [InlineData("1.4", "1.4.0", 0)]
    [InlineData("2.0.0+build5", "2.0.0", 0)]
    [InlineData("1.10.0", "1.9.9", 1)]
    [InlineData("9.0.0", "v10.0.0", -1)]
    [InlineData("1.4.0-beta.1", "1.4.0", -1)]
    [InlineData("1.4.0-beta.10", "1.4.0-beta.2", 1)]
    [InlineData("1.4.0rc1", "1.4.0-beta2", 1)]
    public void Versions_compare_by_number_with_prefix_and_suffix(string a, string b, int expected) =>
        Assert.Equal(expected, Math.Sign(UpdateService.CompareVersions(a, b)));

    [Theory]
    [InlineData(false, "v9.0.0")]
    [InlineData(true, "v9.1.0-beta.1")]
    public void Newest_release_takes_prereleases_only_for_beta(bool beta, string expected)
    {
        GitHubRelease R(string tag, bool pre) => new(tag, tag, "", pre, "", []);
        // Without beta, the prerelease is skipped and v9.0.0 beats v1.10.0 numerically. With beta,
        // v9.1.0-beta.1 is the newest.
        Assert.Equal(expected, UpdateService.Newest([R("v9.1.0-beta.1", true), R("v1.10.0", false), R("v9.0.0", false)], beta)!.Tag);
    }
}
