using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Microsoft.Extensions.DependencyInjection;
using TorvoTor.Services;
using TorvoTor.ViewModels;
using TorvoTor.Views;

namespace TorvoTor.Tests;

public class DebugConsoleTests(StandInsFixture standIns)
{
    private const string Tv = StandInsFixture.Tv1, App1 = "org.tizen.browser";

    private static async Task Until(Func<bool> condition)
    {
        // Waits up to 200 × 50 ms, about 10 s, without pumping the dispatcher, and then asserts.
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    [AvaloniaFact]
    public async Task Console_attaches_evaluates_shows_output_and_detaches_on_close()
    {
        var sdb = App.Services.GetRequiredService<SdbClient>();
        var started = await sdb.RunAsync(Tv, "shell", "0", "debug", App1);
        var port = int.Parse(Regex.Match(started.Output, @"port: (\d+)").Groups[1].Value);
        var vm = new DebugConsoleViewModel(Tv, App1, port);
        var window = new DebugConsoleWindow(vm);
        window.Show();
        // Attaching is not enough: the test also waits for the start message the app's DevTools
        // endpoint logs.
        await Until(() => vm.IsAttached && vm.Rows.Any(r => r.KindAndLevel == "js log" && r.Body == $"App {App1} started"));
        var name = standIns.Host.Tvs[0].Apps.First(a => a.Id == App1).Name;
        // The first target is picked automatically: page-1, titled with the app's name.
        Assert.Equal(("page-1", name), (vm.SelectedTarget?.Id, vm.SelectedTarget?.Title));

        foreach (var (expression, kind, body) in new[] { ("1+2", "eval", "3"), ("nope()", "eval err", "ReferenceError"), ("console.log('hi', 4)", "js log", "hi 4") })
        {
            vm.Expression = expression;
            await vm.EvaluateCommand.ExecuteAsync(null);
            // StartsWith, because an error row carries more after "ReferenceError", such as the
            // message.
            await Until(() => vm.Rows.Any(r => r.KindAndLevel == kind && r.Body.StartsWith(body)));
        }

        vm.NetworkDomainEnabled = true;
        // Enabling the Network domain makes requests appear as "net" rows. It is turned off again
        // so no more rows arrive.
        await Until(() => vm.Rows.Any(r => r.KindAndLevel == "net" && r.MethodOrSource == "GET"));
        vm.NetworkDomainEnabled = false;

        await Until(() => vm.AvailableServiceIds.Contains("org.tizen.homescreen"));
        vm.ServiceLogId = "org.tizen.homescreen";
        vm.AttachServiceCommand.Execute(null);
        await Until(() => vm.Rows.Any(r => r.KindAndLevel == "svc info" && r.Body.StartsWith("heartbeat")));

        vm.ServiceEndpointPort = "8001";
        vm.ServiceEndpointPath = "api/v2/";
        await vm.QuerySelectedServiceCommand.ExecuteAsync(null);
        // The reply of the TV's HTTP endpoint on port 8001 is logged as an "http" row.
        Assert.Contains(vm.Rows, r => r.KindAndLevel == "http" && r.Body.Contains("developerMode"));

        await vm.CopyLogCommand.ExecuteAsync(window);
        // Copied rows are tab-separated, so an evaluation reads kind, expression and result
        // between tabs.
        Assert.Contains("\teval\t1+2\t3", await window.Clipboard!.TryGetTextAsync());
        vm.ClearLogCommand.Execute(null);
        Assert.False(vm.HasRows);

        var target = vm.SelectedTarget;
        window.Close();
        // Closing the window both detaches DevTools and stops the service log.
        await Until(() => vm.IsDetached && !vm.ServiceLogActive && !window.IsVisible);
        Assert.Equal("Detached", vm.AttachmentState);

        // Another target chosen while the first is still connecting: one connection stays, the output comes once.
        var again = new DebugConsoleViewModel(Tv, App1, port);
        // Sets the target, then null, then the target again in quick succession. The 500 ms pause
        // gives a duplicate connection time to log the start message twice.
        foreach (var chosen in new[] { target, null, target }) again.SelectedTarget = chosen;
        await Until(() => again.IsAttached);
        await Task.Delay(500);
        Assert.Single(again.Rows, r => r.Body == $"App {App1} started");
        await again.DetachAsync();
        await sdb.RunAsync(Tv, "shell", "0", "was_kill", App1);
    }

    [AvaloniaTheory]
    [InlineData("Runtime.consoleAPICalled", """{"type":"warning","args":[{"type":"string","value":"a"},{"type":"number","value":2,"description":"2"},{"type":"undefined"}]}""", "js warn", "console.warning", "a 2 undefined")]
    [InlineData("Runtime.consoleAPICalled", """{"type":"log"}""", "js log", "console.log", "")]
    [InlineData("Runtime.exceptionThrown", """{"exceptionDetails":{"text":"Uncaught","url":"index.html","lineNumber":3,"exception":{"type":"object","subtype":"error","description":"TypeError: x"}}}""", "js err", "index.html:3", "TypeError: x")]
    [InlineData("Log.entryAdded", """{"entry":{"source":"network","level":"error","text":"Failed"}}""", "log err", "network", "Failed")]
    [InlineData("Network.requestWillBeSent", """{"requestId":"7","request":{"url":"http://b/","method":"POST"}}""", "net", "POST", "http://b/")]
    [InlineData("Network.responseReceived", """{"requestId":"1","response":{"url":"http://a/","status":404,"statusText":"Not Found"}}""", "net warn", "404 Not Found", "http://a/")]
    [InlineData("Network.loadingFinished", """{"requestId":"1","encodedDataLength":512}""", "net", "finished", "http://a/")]
    [InlineData("Network.loadingFailed", """{"requestId":"1","errorText":"net::ERR_FAILED"}""", "net err", "http://a/", "net::ERR_FAILED")]
    [InlineData("Runtime.executionContextCreated", """{"context":{"id":1}}""", null, null, null)]
    public void DevTools_events_become_rows(string method, string json, string? kind, string? source, string? body)
    {
        // Maps request ids to URLs. Network.loading* events take the URL from here and remove the
        // entry, so the map ends up empty.
        var requests = new Dictionary<string, string> { ["1"] = "http://a/" };
        // Examples: a warning joins its args with spaces ("a 2 undefined"), an exception uses
        // url:line as source, a 404 response gives "net warn", and executionContextCreated gives
        // no row.
        var row = DebugConsoleViewModel.RowFromEvent(method, JsonDocument.Parse(json).RootElement, requests);
        Assert.Equal(kind, row?.KindAndLevel);
        Assert.Equal(source, row?.MethodOrSource);
        Assert.Equal(body, row?.Body);
        if (method.StartsWith("Network.loading")) Assert.Empty(requests);
    }

    [AvaloniaTheory]
    [InlineData("""{"result":{"type":"number","value":3,"description":"3"}}""", "eval", "3")]
    [InlineData("""{"result":{"type":"string","value":"hi"}}""", "eval", "hi")]
    [InlineData("""{"result":{"type":"number","unserializableValue":"NaN","description":"NaN"}}""", "eval", "NaN")]
    [InlineData("""{"result":{"type":"object","className":"Array","description":"Array(2)"}}""", "eval", "Array(2)")]
    [InlineData("""{"result":{"type":"undefined"}}""", "eval", "undefined")]
    [InlineData("""{"result":{"type":"object"},"exceptionDetails":{"text":"Uncaught","exception":{"type":"object","description":"ReferenceError: x is not defined"}}}""", "eval err", "ReferenceError: x is not defined")]
    public void Evaluation_replies_become_a_value_or_an_error_row(string json, string kind, string body)
    {
        // A value row shows description, value or unserializableValue (NaN). exceptionDetails
        // turns the row into "eval err" with the exception's description.
        var row = DebugConsoleViewModel.EvaluationRow("x", JsonDocument.Parse(json).RootElement);
        Assert.Equal((kind, "x", body), (row.KindAndLevel, row.MethodOrSource, row.Body));
    }

    [AvaloniaTheory]
    [InlineData("03-04 12:00:01.123 W/MyTag(4242): disk low", "svc warn", "MyTag", "disk low")]
    [InlineData("03-04 12:00:01.123 E/Other( 17): boom", "svc err", "Other", "boom")]
    [InlineData("--------- beginning of main", "svc", "my.service", "--------- beginning of main")]
    public void Service_log_lines_become_rows(string line, string kind, string source, string body)
    {
        // A W or E level gives warn or err, and the tag becomes the source; a padded pid such as
        // "( 17)" still parses. A line that does not parse stays plain "svc", with the service id
        // as its source.
        var row = DebugConsoleViewModel.ServiceLogRow("my.service", line);
        Assert.Equal((kind, source, body), (row.KindAndLevel, row.MethodOrSource, row.Body));
    }

    [AvaloniaFact]
    public async Task Attach_to_a_closed_port_fails_and_detach_stops_the_service_log()
    {
        // Binding to port 0 and stopping again yields a local port with nothing listening, so the
        // attach is refused.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        var vm = new DebugConsoleViewModel(Tv, App1, port);

        await vm.AttachAsync();
        Assert.Equal(("Not attached", false, true), (vm.AttachmentState, vm.IsAttached, vm.IsDetached));
        Assert.Contains(vm.Rows, r => r.KindAndLevel == "sys err");

        vm.ServiceLogId = "org.tizen.homescreen";
        vm.AttachServiceCommand.Execute(null);
        // The service log starts even without a DevTools attachment, so the console no longer
        // counts as detached until DetachAsync stops it.
        Assert.False(vm.IsDetached);
        await vm.DetachAsync();
        Assert.Equal(("Detached", false, true), (vm.AttachmentState, vm.ServiceLogActive, vm.IsDetached));
    }
}
