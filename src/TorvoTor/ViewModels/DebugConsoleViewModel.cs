/*
 * Runs a console for one app on the TV over the DevTools port that the app's debug start reported.
 * AttachAsync lists the debug targets and selects the first. That selection starts ConnectAsync,
 * which replaces any open client, enables the Runtime and Log domains (and Network when chosen)
 * and marks the console attached. Client events are posted to the UI thread and turned into rows
 * by RowFromEvent, which keeps request URLs in _requests between a request and its end. Alongside
 * this, the console can follow a service's dlog through an sdb streaming process, query an HTTP
 * endpoint on the TV and evaluate expressions. IsDetached is true only while neither a client nor
 * a service log is active.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using TorvoTor.Diagnostics;
using TorvoTor.Extensions;
using TorvoTor.Services;
using TorvoTor.Styles;

namespace TorvoTor.ViewModels;

/// <summary>The debug console over an app's DevTools targets on the TV.</summary>
public partial class DebugConsoleViewModel : ViewModelBase
{
    /// <summary>
    /// Maps a network request id to its URL. It is filled at Network.requestWillBeSent and emptied
    /// when loading finishes or fails, so those later rows can show the URL.
    /// </summary>
    private readonly Dictionary<string, string> _requests = new();
    /// <summary>
    /// Holds the current DevTools client, or null while detached. The Closed handler and
    /// ConnectAsync compare against it to ignore a client that has been replaced.
    /// </summary>
    private DevToolsClient? _client;
    /// <summary>
    /// Holds the connect task started by the latest target selection. AttachAsync awaits it so that
    /// loading ends only after that attempt.
    /// </summary>
    private Task _connect = Task.CompletedTask;
    /// <summary>
    /// Numbers the connect attempts. For example, selecting target A and then B gives A number 1
    /// and B number 2. If A's connect finishes later, it finds the count at 2 and disposes its own
    /// client.
    /// </summary>
    private int _connects;
    /// <summary>
    /// Holds the running sdb dlog process, or null when no service log is followed.
    /// </summary>
    private Process? _serviceLog;
    /// <summary>
    /// Keeps the id of the followed service, so the detach row can still name it after _serviceLog
    /// is cleared.
    /// </summary>
    private string _serviceLogName = string.Empty;

    public event Action? OnRequestClose;

    /// <summary>The console for one app on the TV; its DevTools port is what <c>sdb ... shell 0 debug APPID</c> printed.</summary>
    public DebugConsoleViewModel(string tvIp, string appId, int devToolsPort)
    {
        TvIp = tvIp;
        AppId = appId;
        DevToolsPort = devToolsPort;
        // HasRows and HasTargets are computed, so collection changes have to raise their
        // notifications by hand.
        Rows.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasRows));
        Targets.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasTargets));
        SetState("stateDebugDetached", "Muted");
    }

    public string TvIp { get; }
    public string AppId { get; }
    public int DevToolsPort { get; }

    public string Title => AppId;
    public ObservableCollection<ConsoleRowViewModel> Rows { get; } = new();
    public ObservableCollection<DevToolsTarget> Targets { get; } = new();
    public ObservableCollection<string> AvailableServiceIds { get; } = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanOpenInBrowser))] private DevToolsTarget? selectedTarget;
    [ObservableProperty] private string attachmentState = string.Empty;
    [ObservableProperty] private IBrush? attachHeaderBackground;
    [ObservableProperty] private string targetsEmptyMessage = string.Empty;
    [ObservableProperty] private bool networkDomainEnabled;
    [ObservableProperty] private string expression = string.Empty;
    [ObservableProperty] private bool isAttached;
    /// <summary>
    /// Starts true, matching a console with no client and no service log.
    /// </summary>
    [ObservableProperty] private bool isDetached = true;
    [ObservableProperty] private bool isLoading;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanAttachService))] private string serviceLogId = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ServiceLogInactive))] private bool serviceLogActive;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanQueryEndpoint))] private string serviceEndpointPort = string.Empty;
    [ObservableProperty] private string serviceEndpointPath = string.Empty;

    public bool HasRows => Rows.Count > 0;
    public bool HasTargets => Targets.Count > 0;
    public bool CanOpenInBrowser => SelectedTarget is not null;
    public bool ServiceLogInactive => !ServiceLogActive;
    public bool CanAttachService => !string.IsNullOrWhiteSpace(ServiceLogId);
    public bool CanQueryEndpoint => !string.IsNullOrWhiteSpace(ServiceEndpointPort);

    /// <summary>The rows as text, one a line.</summary>
    public string LogText => string.Join(Environment.NewLine, Rows);

    /// <summary>
    /// Resolved from the app's service provider on each use.
    /// </summary>
    private static SdbClient Sdb => App.Services.GetRequiredService<SdbClient>();

    /// <summary>Lists the targets, picks the first and attaches to it; also reads the TV's service ids.</summary>
    public async Task AttachAsync()
    {
        IsLoading = true;
        SetState("stateDebugAttaching", "Accent");
        // Not awaited, so reading the service ids neither delays nor fails the attach.
        _ = LoadServiceIdsAsync();
        try
        {
            Targets.Clear();
            foreach (var target in await DevToolsClient.ListTargetsAsync(TvIp, DevToolsPort)) Targets.Add(target);
            TargetsEmptyMessage = HasTargets ? string.Empty : "lblDebugNoTargets".Localized();
            // Selecting the first target runs OnSelectedTargetChanged, which stores the new
            // ConnectAsync in _connect. The await that follows waits for that attempt.
            SelectedTarget = Targets.FirstOrDefault();
            if (HasTargets) await _connect;
            else SetState("stateDebugFailed", "Bad");
        }
        catch (Exception ex) { Failed(ex.Message); }
        finally { IsLoading = false; }
    }

    public async Task DetachAsync()
    {
        // Stops the service log first. CloseClientAsync clears _client before disposing, so the
        // client's Closed handler ignores it and the state ends as detached, not lost.
        StopServiceLog();
        await CloseClientAsync();
        IsAttached = false;
        SetState("stateDebugDetached", "Muted");
        Trace.WriteLine("[Debug] detached from " + AppId);
    }

    partial void OnSelectedTargetChanged(DevToolsTarget? value)
    {
        if (value is not null) _connect = ConnectAsync(value);
    }

    /// <summary>
    /// Both IsAttached and ServiceLogActive feed IsDetached, so a change to either recomputes it.
    /// </summary>
    partial void OnIsAttachedChanged(bool value) => IsDetached = !IsAttached && !ServiceLogActive;

    partial void OnServiceLogActiveChanged(bool value) => IsDetached = !IsAttached && !ServiceLogActive;

    /// <summary>
    /// Sent without awaiting. With no client nothing is sent, and ConnectAsync enables Network
    /// later if the option is on.
    /// </summary>
    partial void OnNetworkDomainEnabledChanged(bool value) => _ = SendQuietAsync(value ? "Network.enable" : "Network.disable");

    private async Task ConnectAsync(DevToolsTarget target)
    {
        var connect = ++_connects;
        // The previous client is closed before a new one is opened, so at most one is current.
        await CloseClientAsync();
        IsAttached = false;
        var client = new DevToolsClient();
        // Events arrive off the UI thread. Each is posted to the UI thread before it touches Rows
        // or _requests.
        client.EventReceived += (method, p) => Dispatcher.UIThread.Post(() => Add(RowFromEvent(method, p, _requests)));
        client.Closed += () => Dispatcher.UIThread.Post(() =>
        {
            // A client that was replaced or closed by the console is ignored here. Only the
            // current client losing its connection shows the lost state.
            if (_client != client) return;
            _client = null;
            IsAttached = false;
            SetState("stateDebugLost", "Bad");
        });
        try
        {
            await client.ConnectAsync(target.WebSocketDebuggerUrl);
            // A newer attempt started while this one connected (see _connects), so this client is
            // dropped without touching the state.
            if (connect != _connects)
            {
                await client.DisposeAsync();
                return;
            }
            _client = client;
            // Runtime.enable is awaited directly, so its failure fails the attach. Log and Network
            // go through SendQuietAsync, which only adds an error row.
            await client.SendAsync("Runtime.enable");
            await SendQuietAsync("Log.enable");
            if (NetworkDomainEnabled) await SendQuietAsync("Network.enable");
            IsAttached = true;
            SetState("stateDebugAttached", "Ok");
            Trace.WriteLine("[Debug] attached to " + target.WebSocketDebuggerUrl);
        }
        catch (Exception ex)
        {
            // A failed connect releases the client and shows the failed state with the reason as a
            // row.
            if (_client == client) _client = null;
            await client.DisposeAsync();
            Failed(ex.Message);
        }
    }

    private async Task CloseClientAsync()
    {
        // _client is cleared before disposing, so the Closed handler treats this client as
        // replaced.
        if (_client is not { } client) return;
        _client = null;
        await client.DisposeAsync();
    }

    private async Task SendQuietAsync(string method)
    {
        // Does nothing without a client. A failing send becomes an error row instead of an
        // exception.
        try { if (_client is { } client) await client.SendAsync(method); }
        catch (Exception ex) { Add(Row("sys", "err", method, ex.Message)); }
    }

    private async Task LoadServiceIdsAsync()
    {
        // The servicelist output is read as one id per line. A failing command leaves the previous
        // list in place.
        var result = await Sdb.RunAsync(TvIp, "shell", "0", "servicelist");
        if (!result.Ok) return;
        AvailableServiceIds.Clear();
        foreach (var id in result.Output.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            AvailableServiceIds.Add(id);
    }

    private void Failed(string reason)
    {
        Trace.TraceWarning("[Debug] not attached to " + AppId + ": " + reason);
        SetState("stateDebugFailed", "Bad");
        Add(Row("sys", "err", AppId, reason));
    }

    private void SetState(string key, string brush)
    {
        // The key is localized and the brush token is looked up in the theme, which falls back to
        // gray.
        AttachmentState = key.Localized();
        AttachHeaderBackground = DesignTheme.Brush(brush);
    }

    private void Add(ConsoleRowViewModel? row)
    {
        if (row is not null) Rows.Add(row);
    }

    [RelayCommand]
    private async Task Evaluate()
    {
        var text = Expression.Trim();
        // Nothing is sent for a blank expression or without a client. The input is cleared before
        // the reply arrives.
        if (_client is not { } client || text.Length == 0) return;
        Expression = string.Empty;
        try
        {
            // EvaluationRow shows either the value or the exception the expression threw. A failed
            // send becomes an eval error row.
            Add(EvaluationRow(text, await client.SendAsync("Runtime.evaluate",
                new { expression = text, objectGroup = "console", includeCommandLineAPI = true })));
        }
        catch (Exception ex) { Add(Row("eval", "err", text, ex.Message)); }
    }

    [RelayCommand]
    private async Task CopyWsUrl(Control? root)
    {
        // The clipboard is found through the control's top-level window. Without a selected target
        // or a clipboard, nothing happens.
        if (SelectedTarget is not { } target || TopLevel.GetTopLevel(root)?.Clipboard is not { } clipboard) return;
        await clipboard.SetTextAsync(target.WebSocketDebuggerUrl);
        Add(Row("sys", "", "lblCopied".Localized(), target.WebSocketDebuggerUrl));
    }

    [RelayCommand] private void ClosePage() => OnRequestClose?.Invoke();
    [RelayCommand] private void ClearLog() => Rows.Clear();

    [RelayCommand]
    private async Task CopyLog(Control? root)
    {
        if (TopLevel.GetTopLevel(root)?.Clipboard is { } clipboard) await clipboard.SetTextAsync(LogText);
    }

    [RelayCommand]
    private async Task SaveLog(Control? root)
    {
        if (TopLevel.GetTopLevel(root)?.StorageProvider is not { } storage) return;
        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = AppId + "-console.log",
            DefaultExtension = "log"
        });
        if (file is null) return;
        try
        {
            await using var stream = await file.OpenWriteAsync();
            // Truncates an existing file, so a shorter log doesn't leave old bytes at its end.
            if (stream.CanSeek) stream.SetLength(0);
            await using var writer = new StreamWriter(stream);
            await writer.WriteAsync(LogText);
        }
        catch (Exception ex) { Add(Row("sys", "err", file.Name, string.Format("statusLogSaveFailed".Localized(), ex.Message))); }
    }

    /// <summary>Follows <c>sdb dlog SERVICEID</c>: each line a row, until detached.</summary>
    [RelayCommand]
    private void AttachService()
    {
        var id = ServiceLogId.Trim();
        // Only one service log runs at a time. A blank id or an already running log makes this do
        // nothing.
        if (id.Length == 0 || _serviceLog is not null) return;
        Process process;
        // If sdb fails to start, an error row is added and no state changes.
        try { process = Sdb.StartStreaming(TvIp, "dlog", id); }
        catch (Exception ex) { Add(Row("svc", "err", id, ex.Message)); return; }
        // Standard output and error share this handler. Blank lines are skipped, and each other
        // line is posted to the UI thread as a parsed row.
        DataReceivedEventHandler line = (_, e) =>
        {
            if (!string.IsNullOrWhiteSpace(e.Data)) Dispatcher.UIThread.Post(() => Add(ServiceLogRow(id, e.Data)));
        };
        process.OutputDataReceived += line;
        process.ErrorDataReceived += line;
        // When sdb exits by itself, the log stops as if detached. The check skips a process that
        // was already stopped or replaced.
        process.Exited += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            if (_serviceLog == process) StopServiceLog();
        });
        // Exited is only raised when this is set.
        process.EnableRaisingEvents = true;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _serviceLog = process;
        _serviceLogName = id;
        ServiceLogActive = true;
        Add(Row("svc", "", id, string.Format("statusServiceLogAttached".Localized(), id)));
    }

    [RelayCommand] private void DetachService() => StopServiceLog();

    private void StopServiceLog()
    {
        if (_serviceLog is not { } process) return;
        // Cleared first, so the Exited handler of the killed process finds it is no longer
        // current.
        _serviceLog = null;
        // Kill(true) ends the whole process tree. A process that has already exited throws
        // InvalidOperationException, which is ignored.
        try { process.Kill(true); }
        catch (InvalidOperationException) { }
        process.Dispose();
        ServiceLogActive = false;
        Add(Row("svc", "", _serviceLogName, string.Format("statusServiceLogDetached".Localized(), _serviceLogName)));
    }

    /// <summary>GET http://TV:PORT/PATH; the answer is a row.</summary>
    [RelayCommand]
    private async Task QuerySelectedService()
    {
        var url = $"http://{TvIp}:{ServiceEndpointPort.Trim()}/{ServiceEndpointPath.Trim().TrimStart('/')}";
        IsLoading = true;
        try
        {
            using var response = await DevToolsClient.Http.GetAsync(url);
            // A non-success status becomes a warn row. The row shows the status line and the
            // response body either way.
            Add(Row("http", response.IsSuccessStatusCode ? "" : "warn",
                $"GET {url} → {(int)response.StatusCode} {response.ReasonPhrase}", await response.Content.ReadAsStringAsync()));
        }
        catch (Exception ex) { Add(Row("http", "err", "GET " + url, ex.Message)); }
        finally { IsLoading = false; }
    }

    /// <summary>A console row: "KIND LEVEL" (level one of log, info, warn, err, dbg or none), coloured by the level.</summary>
    public static ConsoleRowViewModel Row(string kind, string level, string source, string body, string? extra = null) => new()
    {
        KindAndLevel = level.Length == 0 ? kind : kind + " " + level,
        MethodOrSource = source,
        Body = body,
        Meta = DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + (string.IsNullOrEmpty(extra) ? "" : " · " + extra),
        BodyForeground = DesignTheme.Brush(level switch { "err" => "Bad", "warn" => "Warn", "dbg" => "Muted", _ => "Ink" })
    };

    /// <summary>A console type, a Log level or a dlog letter as a row level.</summary>
    public static string Level(string level) => level.ToLowerInvariant() switch
    {
        "error" or "assert" or "e" or "f" => "err",
        "warning" or "warn" or "w" => "warn",
        "debug" or "verbose" or "trace" or "d" or "v" => "dbg",
        "info" or "i" => "info",
        _ => "log"
    };

    /// <summary>The row for a DevTools event, or null for events the console does not show.</summary>
    public static ConsoleRowViewModel? RowFromEvent(string method, JsonElement p, IDictionary<string, string> requests)
    {
        // Falls back to the request id when the request wasn't seen, such as one sent before
        // Network was enabled.
        string Url(string id) => requests.TryGetValue(id, out var url) ? url : id;
        // Read once up front; only the network cases use it.
        var id = DevToolsClient.Text(p, "requestId");
        switch (method)
        {
            case "Runtime.consoleAPICalled":
                var type = DevToolsClient.Text(p, "type");
                // Level maps the console type, so "warning" gives warn and "log" gives log. Each
                // argument becomes text through RemoteText and the results are joined by spaces;
                // with no args array, the body is empty.
                return Row("js", Level(type), "console." + type,
                    string.Join(" ", Get(p, "args") is { ValueKind: JsonValueKind.Array } args ? args.EnumerateArray().Select(RemoteText) : []));
            case "Runtime.exceptionThrown":
                var details = Get(p, "exceptionDetails");
                var at = DevToolsClient.Text(details, "url");
                // The source is "url:lineNumber" when the exception carries a URL, else
                // "exception".
                return Row("js", "err", at.Length == 0 ? "exception" : at + ":" + DevToolsClient.Text(details, "lineNumber"), ExceptionText(details));
            case "Log.entryAdded":
                var entry = Get(p, "entry");
                return Row("log", Level(DevToolsClient.Text(entry, "level")), DevToolsClient.Text(entry, "source"), DevToolsClient.Text(entry, "text"));
            case "Network.requestWillBeSent":
                var request = Get(p, "request");
                // Stored under the request id so the finished and failed rows can show the URL.
                requests[id] = DevToolsClient.Text(request, "url");
                return Row("net", "", DevToolsClient.Text(request, "method"), requests[id]);
            case "Network.responseReceived":
                var response = Get(p, "response");
                // The status is read as a double and cast, so 404.0 becomes 404. A missing status
                // gives 0. Any status of 400 or more marks the row warn.
                var status = Get(response, "status") is { ValueKind: JsonValueKind.Number } s ? (int)s.GetDouble() : 0;
                return Row("net", status >= 400 ? "warn" : "", status + " " + DevToolsClient.Text(response, "statusText"),
                    DevToolsClient.Text(response, "url"), DevToolsClient.Text(response, "mimeType"));
            case "Network.loadingFinished":
                // The row is built before the id is removed because Url reads the map. Removing
                // the id keeps _requests from growing with every request.
                var done = Row("net", "", "finished", Url(id), DevToolsClient.Text(p, "encodedDataLength") + " B");
                requests.Remove(id);
                return done;
            case "Network.loadingFailed":
                var failed = Row("net", "err", Url(id), DevToolsClient.Text(p, "errorText"));
                requests.Remove(id);
                return failed;
            // Other events give null, and Add skips null rows.
            default:
                return null;
        }
    }

    /// <summary>The reply to Runtime.evaluate: its value, or the exception it threw.</summary>
    public static ConsoleRowViewModel EvaluationRow(string expression, JsonElement reply) =>
        Get(reply, "exceptionDetails") is { ValueKind: JsonValueKind.Object } details
            ? Row("eval", "err", expression, ExceptionText(details))
            : Row("eval", "", expression, RemoteText(Get(reply, "result")));

    /// <summary>A dlog line "MM-dd HH:mm:ss.fff L/TAG(PID): text" as a row; other lines as they are.</summary>
    public static ConsoleRowViewModel ServiceLogRow(string serviceId, string line)
    {
        // The groups are the timestamp, the level letter, the tag up to "(" and the text; the pid
        // is matched but not kept. A "W" line becomes a warn row with the trimmed tag as source
        // and the timestamp after the clock time in Meta.
        var m = Regex.Match(line, @"^(\d\d-\d\d \d\d:\d\d:\d\d\.\d+)\s+([VDIWEF])/([^(]+)\(\s*\d+\):\s?(.*)$");
        return m.Success
            ? Row("svc", Level(m.Groups[2].Value), m.Groups[3].Value.Trim(), m.Groups[4].Value, m.Groups[1].Value)
            : Row("svc", "", serviceId, line);
    }

    /// <summary>A DevTools RemoteObject as text: its value, else its description, else its type.</summary>
    public static string RemoteText(JsonElement o)
    {
        // A non-object, including the default that Get returns for a missing property, gives empty
        // text.
        if (o.ValueKind != JsonValueKind.Object) return string.Empty;
        // unserializableValue comes first because it carries values that JSON can't hold as
        // numbers.
        if (o.TryGetProperty("unserializableValue", out var u)) return u.GetString() ?? string.Empty;
        // Strings come out bare, other values as raw JSON. For example, 3 gives "3", true gives
        // "true" and an object its JSON text.
        if (o.TryGetProperty("value", out var v)) return v.ValueKind == JsonValueKind.String ? v.GetString()! : v.GetRawText();
        var description = DevToolsClient.Text(o, "description");
        return description.Length > 0 ? description : DevToolsClient.Text(o, "type");
    }

    /// <summary>
    /// Uses the thrown object's text when there is one, else the details' own text.
    /// </summary>
    private static string ExceptionText(JsonElement details) =>
        Get(details, "exception") is { ValueKind: JsonValueKind.Object } e ? RemoteText(e) : DevToolsClient.Text(details, "text");

    /// <summary>
    /// Returns the default JsonElement for a missing property or a non-object, so lookups can be
    /// chained. A ValueKind test on that result fails instead of throwing.
    /// </summary>
    private static JsonElement Get(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v : default;
}

/// <summary>One row of the console.</summary>
public sealed class ConsoleRowViewModel
{
    public string KindAndLevel { get; init; } = string.Empty;
    public string MethodOrSource { get; init; } = string.Empty;
    public bool HasMethod => !string.IsNullOrEmpty(MethodOrSource);
    public string Body { get; init; } = string.Empty;
    public IBrush? BodyForeground { get; init; }
    public string Meta { get; init; } = string.Empty;
    public bool HasMeta => !string.IsNullOrEmpty(Meta);

    /// <summary>
    /// Tab-separated; LogText joins these lines for copying and saving.
    /// </summary>
    public override string ToString() => $"{Meta}\t{KindAndLevel}\t{MethodOrSource}\t{Body}";
}
