// Stands in for the Web Inspector of an app started in debug mode on the TV: Chrome DevTools protocol on HOST:PORT.
using System.IO.Compression;
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Jint;
using Jint.Native;
using Jint.Native.Object;
using Jint.Runtime;
using Jint.Runtime.Interop;

namespace TorvoTor.Stubs;

internal sealed class DevTools : IAsyncDisposable {
    private sealed class Session(WebSocket ws) {
        private readonly SemaphoreSlim gate = new(1);
        public bool Runtime;
        public CancellationTokenSource? Network;

        public async Task SendAsync(object message) {
            await gate.WaitAsync();
            try {
                await StandIns.SendAsync(ws, message);
            } catch (Exception) {
                // the client went away
            } finally {
                gate.Release();
            }
        }
    }

    private readonly Engine engine = new(o => o.TimeoutInterval(TimeSpan.FromSeconds(2)).LimitRecursion(256));
    private readonly List<object> console = [];
    private readonly List<Session> sessions = [];
    private readonly string host, title, url;
    private readonly WebApplication web;

    public int Port => new Uri(web.Urls.First()).Port;

    private DevTools(string host, TvApp app) {
        this.host = host;
        title = app.Name;
        url = $"file:///opt/usr/apps/{app.Package ?? app.Id}/res/wgt/index.html";
        var c = new JsObject(engine);
        foreach (var (name, type) in new[] { ("log", "log"), ("info", "info"), ("warn", "warning"), ("error", "error"), ("debug", "debug") }) {
            c.Set(name, new ClrFunction(engine, name, (_, args) => Emit(type, args)));
        }
        engine.SetValue("console", c).Execute("var window = this;");
        web = StandIns.NewApp($"http://{host}:0");
        var targets = () => Results.Json(new[] { new {
            // The target list always holds this single fixed page, whereas a real inspector lists
            // every open page.
            id = "page-1", title, type = "page", url,
            webSocketDebuggerUrl = $"ws://{host}:{Port}/devtools/page/page-1",
            devtoolsFrontendUrl = $"/devtools/inspector.html?ws={host}:{Port}/devtools/page/page-1" } });
        web.MapGet("/json", targets);
        web.MapGet("/json/list", targets);
        web.Map("/devtools/page/{id}", PageAsync);
    }

    // Runs the inline <script>s of the app's index.html (or says it started), then listens on a free port.
    public static async Task<DevTools> StartAsync(string host, TvApp app) {
        var d = new DevTools(host, app);
        using var zip = app.File == null ? null : ZipFile.OpenRead(app.File);
        var html = zip?.GetEntry("index.html") is { } e ? new StreamReader(e.Open()).ReadToEnd() : "";
        var scripts = Regex.Matches(html, @"<script(?![^>]*\bsrc=)[^>]*>(.*?)</script>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        foreach (Match m in scripts) {
            d.Evaluate(m.Groups[1].Value, false);
        }
        if (scripts.Count == 0) {
            d.Emit("log", [$"App {app.Id} started"]);
        }
        await d.web.StartAsync();
        Console.WriteLine($"[TV {host}] DevTools for {app.Id} on port {d.Port}");
        return d;
    }

    private async Task PageAsync(HttpContext ctx) {
        if (!ctx.WebSockets.IsWebSocketRequest) {
            ctx.Response.StatusCode = 400;
            return;
        }
        using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
        var s = new Session(ws);
        lock (sessions) {
            sessions.Add(s);
        }
        while (await StandIns.ReceiveAsync(ws) is { } text) {
            var m = JsonNode.Parse(text);
            object result = new { };
            // Methods not handled below still get an empty result, whereas Chrome answers an
            // unknown method with a "method not found" error.
            switch ((string?)m?["method"]) {
                case "Runtime.enable":
                    await s.SendAsync(new { method = "Runtime.executionContextCreated", @params = new { context = new {
                        id = 1, origin = "file://", name = title, auxData = new { isDefault = true } } } });
                    object[] earlier;
                    lock (console) {
                        s.Runtime = true;
                        earlier = console.ToArray();
                    }
                    foreach (var e in earlier) {
                        await s.SendAsync(e);
                    }
                    break;
                case "Runtime.evaluate":
                    // Objects come back without an objectId, unlike Chrome, so the client cannot
                    // ask for their properties afterwards.
                    result = Evaluate((string?)m["params"]?["expression"] ?? "", (bool?)m["params"]?["returnByValue"] == true);
                    break;
                case "Network.enable" when s.Network == null:
                    s.Network = new CancellationTokenSource();
                    _ = NetworkAsync(s, s.Network.Token);
                    break;
                case "Network.disable":
                    s.Network?.Cancel();
                    s.Network = null;
                    break;
            }
            await s.SendAsync(new { id = (int?)m?["id"], result });
        }
        s.Network?.Cancel();
        lock (sessions) {
            sessions.Remove(s);
        }
    }

    // console.* -> Runtime.consoleAPICalled to each session with Runtime enabled, kept for those enabling it later.
    private JsValue Emit(string type, JsValue[] args) {
        var e = new { method = "Runtime.consoleAPICalled", @params = new {
            type, args = args.Select(a => Remote(a, false)).ToArray(), executionContextId = 1,
            timestamp = (double)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() } };
        Console.WriteLine($"[DevTools {title}] console.{type}: {string.Join(' ', args.Select(a => a.ToString()))}");
        Session[] to;
        lock (console) {
            console.Add(e);
            lock (sessions) {
                to = sessions.Where(s => s.Runtime).ToArray();
            }
        }
        foreach (var s in to) {
            s.SendAsync(e).Wait();
        }
        return JsValue.Undefined;
    }

    private object Evaluate(string expression, bool byValue) {
        lock (engine) {
            try {
                return new { result = Remote(engine.Evaluate(expression), byValue) };
            } catch (Exception e) {
                var text = e is not JavaScriptException j ? $"{e.GetType().Name}: {e.Message}"
                    : j.Error is ObjectInstance o ? $"{o.Get("name")}: {o.Get("message")}" : $"Uncaught {j.Error}";
                var error = new { type = "object", subtype = "error", className = "Error", description = text };
                // Every error is reported with exceptionId 1, line and column 0 and no stack
                // trace, whereas Chrome reports where the exception was thrown.
                return new { result = error, exceptionDetails = new { exceptionId = 1, text = "Uncaught", lineNumber = 0, columnNumber = 0, exception = error } };
            }
        }
    }

    // A JavaScript value as a DevTools RemoteObject.
    private object Remote(JsValue v, bool byValue) => v switch {
        _ when v.IsUndefined() => new { type = "undefined" },
        _ when v.IsNull() => new { type = "object", subtype = "null", value = (object?)null },
        _ when v.IsNumber() && !double.IsFinite(v.AsNumber()) => new { type = "number", unserializableValue = v.ToString(), description = v.ToString() },
        _ when v.IsNumber() => new { type = "number", value = v.AsNumber(), description = v.ToString() },
        _ when v.IsString() => new { type = "string", value = v.AsString() },
        _ when v.IsBoolean() => new { type = "boolean", value = v.AsBoolean() },
        Jint.Native.Function.Function => new { type = "function", className = "Function", description = v.ToString() },
        _ when byValue => new { type = "object", value = JsonNode.Parse(new Jint.Native.Json.JsonSerializer(engine).Serialize(v).ToString()) },
        _ when v.IsArray() => new { type = "object", subtype = "array", className = "Array", description = $"Array({v.AsArray().Length})" },
        ObjectInstance o when o.HasProperty("stack") => new { type = "object", subtype = "error", className = "Error", description = $"{o.Get("name")}: {o.Get("message")}" },
        _ => (object)new { type = "object", className = "Object", description = "Object" }
    };

    // While Network is enabled: a made-up GET of the TV's /api/v2/ every 2 s.
    private async Task NetworkAsync(Session s, CancellationToken stop) {
        var api = $"http://{host}:8001/api/v2/";
        for (var n = 1; await Task.Delay(2000, stop).ContinueWith(t => !t.IsCanceled); n++) {
            var id = $"1000.{n}";
            var t = Environment.TickCount64 / 1000.0;
            await s.SendAsync(new { method = "Network.requestWillBeSent", @params = new {
                requestId = id, loaderId = "1", documentURL = url, timestamp = t, type = "XHR", initiator = new { type = "script" },
                wallTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0, request = new { url = api, method = "GET", headers = new { } } } });
            await s.SendAsync(new { method = "Network.responseReceived", @params = new {
                requestId = id, loaderId = "1", timestamp = t + 0.02, type = "XHR",
                response = new { url = api, status = 200, statusText = "OK", mimeType = "application/json", headers = new { } } } });
            await s.SendAsync(new { method = "Network.loadingFinished", @params = new { requestId = id, timestamp = t + 0.03, encodedDataLength = 512 } });
        }
    }

    public async ValueTask DisposeAsync() {
        await web.StopAsync();
        await web.DisposeAsync();
    }
}
