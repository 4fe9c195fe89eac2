// Stands in for the TV's sdbd on port 26101: runs what the stubs/sdb command forwards to POST /sdb.
// The forms the program calls (S = HOST:26101; ID = app id or package id):
//   sdb connect HOST[:26101]          connected to HOST:26101 (only from the developer IP)
//   sdb disconnect HOST[:26101]       disconnected HOST:26101
//   sdb devices                       List of devices attached / HOST:26101  device  MODEL
//   sdb -s S capability               key:value lines (platform_version:6.5, secure_protocol:enabled, ...)
//   sdb -s S shell 0 getduid          the DUID
//   sdb -s S shell 0 vd_applist       app_tizen_id, app_title, app_version, app_is_system, app_running
//                                     ("KEY = VALUE") per app, "====" between apps, "applist end"
//   sdb -s S install PATH.wgt         ... install completed | install failed[118, -12], reason: Invalid package|Signature invalid
//                                     | install failed[118, -5], reason: Author certificate not match (installed by another author)
//   sdb -s S uninstall ID             uninstall completed | uninstall failed[1, -1], reason: ...
//   sdb -s S shell 0 was_execute ID   result: launched
//   sdb -s S shell 0 was_kill ID      result: killed
//   sdb -s S shell 0 debug ID         ... successfully launched pid = 4242 with debug 1 port: PORT (DevTools on HOST:PORT)
//   sdb -s S shell 0 servicelist      one service id a line
//   sdb -s S dlog SERVICEID           (GET /sdb/dlog?service=SERVICEID) a log line a second until the caller leaves
// Failures exit 1; anything else: "unknown command".
using System.IO.Compression;
using System.Xml.Linq;

namespace TorvoTor.Stubs;

internal static class Sdb {
    private record Request(string[] Args, string? File);

    public static void Map(WebApplication app, Tv tv) {
        app.MapPost("/sdb", async (Request r, HttpContext ctx) => {
            var (exit, text) = await RunAsync(tv, r.Args, r.File, ctx.Connection.RemoteIpAddress?.ToString() ?? "");
            return Results.Json(new { exit, @out = text });
        });
        app.MapGet("/sdb/dlog", async (HttpContext ctx, string? service) => {
            var tag = (service ?? "").Split(':')[0];
            ctx.Response.ContentType = "text/plain; charset=utf-8";
            try {
                await ctx.Response.WriteAsync("--------- beginning of main\n");
                for (var n = 1; ; n++) {
                    await ctx.Response.WriteAsync($"{DateTime.Now:MM-dd HH:mm:ss.fff} I/{tag}(4242): heartbeat {n}\n");
                    await ctx.Response.Body.FlushAsync();
                    await Task.Delay(1000, ctx.RequestAborted);
                }
            } catch (Exception) {
                // the caller went away
            }
        });
    }

    private static async Task<(int, string)> RunAsync(Tv tv, string[] args, string? file, string caller) {
        var serial = $"{tv.Address}:26101";
        var a = args.Length > 1 && args[0] == "shell" && args[1] == "0" ? args.Where((_, i) => i != 1).ToArray() : args;
        var n = a.FirstOrDefault() == "shell" ? 2 : 1;
        var cmd = string.Join(' ', a.Take(n));
        var arg = a.ElementAtOrDefault(n) ?? "";
        var app = tv.Find(arg);
        switch (cmd) {
            case "connect":
                return caller == tv.DeveloperIp ? (0, $"connected to {serial}\n") : (1, $"failed to connect to {serial}\n");
            case "disconnect":
                return (0, $"disconnected {serial}\n");
            case "devices":
                return (0, $"List of devices attached \n{serial,-22}device          {tv.Model}\n");
            case "capability":
                return (0, $"secure_protocol:enabled\nsdbd_rootperm:disabled\ncpu_arch:armv7\nprofile_name:tv\n" +
                    $"vendor_name:Samsung\ndevice_name:{tv.Model}\nplatform_version:{tv.spec[3]}\nproduct_version:{tv.spec[2]}\n" +
                    "sdbd_version:2.2.31\nsdk_toolpath:/home/owner/share/tmp/sdk_tools\n");
            case "shell getduid":
                return (0, tv.Duid + "\n");
            case "shell vd_applist":
                lock (tv.Apps) {
                    return (0, string.Join("====\n", tv.Apps.Select(p => $"app_tizen_id = {p.Id}\napp_title = {p.Name}\n" +
                        $"app_version = {p.Version}\napp_is_system = {(p.System ? 1 : 0)}\napp_running = {(p.Running ? 1 : 0)}\n")) + "applist end\n");
                }
            case "shell servicelist":
                lock (tv.Apps) {
                    return (0, string.Concat(tv.Apps.Where(p => !p.System).Select(p => p.Id + ".service\n")) + "org.tizen.homescreen\n");
                }
            case "shell was_execute" when app != null:
                app.Running = true;
                return (0, "result: launched\n");
            case "shell was_kill" when app != null:
                await tv.StopDebugAsync(app.Id);
                app.Running = false;
                return (0, "result: killed\n");
            case "shell debug" when app != null:
                await tv.StopDebugAsync(app.Id);
                var devtools = await DevTools.StartAsync(tv.Address, app);
                tv.debuggers[app.Id] = devtools;
                app.Running = true;
                return (0, $"... successfully launched pid = 4242 with debug 1 port: {devtools.Port}\n");
            case "shell was_execute" or "shell was_kill" or "shell debug":
                return (1, "result: failed\n");
            case "install":
                return await InstallAsync(tv, arg, file);
            case "uninstall" when app == null:
                return (1, "uninstall failed[1, -1], reason: package not found\n");
            case "uninstall" when app is { System: true }:
                return (1, "uninstall failed[1, -1], reason: system app cannot be uninstalled\n");
            case "uninstall":
                await tv.StopDebugAsync(app!.Id);
                lock (tv.Apps) {
                    tv.Apps.Remove(app);
                }
                File.Delete(app.File!);
                var cb = $"__return_cb req_id[1] pkg_type[wgt] pkgid[{app.Package}]";
                return (0, $"{cb} key[start] val[uninstall]\n{cb} key[uninstall_percent] val[100]\n{cb} key[end] val[ok]\nuninstall completed\n");
            default:
                return (1, "unknown command\n");
        }
    }

    private static async Task<(int, string)> InstallAsync(Tv tv, string path, string? file) {
        var head = $"path is /home/owner/share/tmp/sdk_tools/tmp/{Path.GetFileName(path)}\n";
        var bytes = Convert.FromBase64String(file ?? "");
        string? id = null, package = null, name = null, version = null;
        var signed = false;
        string? author = null;
        try {
            using var zip = new ZipArchive(new MemoryStream(bytes));
            var config = XDocument.Load(zip.GetEntry("config.xml")!.Open()).Root!;
            XNamespace w = "http://www.w3.org/ns/widgets", t = "http://tizen.org/ns/widgets";
            id = (string?)config.Element(t + "application")?.Attribute("id");
            package = (string?)config.Element(t + "application")?.Attribute("package") ?? id?.Split('.')[0];
            name = (string?)config.Element(w + "name") ?? id;
            version = (string?)config.Attribute("version") ?? "1.0.0";
            signed = zip.GetEntry("author-signature.xml") != null && zip.GetEntry("signature1.xml") != null;
            author = Author(zip);
        } catch (Exception) {
            // not a zip, or no config.xml
        }
        if (string.IsNullOrEmpty(id)) {
            return (1, head + "install failed[118, -12], reason: Invalid package\n");
        }
        if (!signed) {
            return (1, head + "install failed[118, -12], reason: Signature invalid\n");
        }
        if (tv.Find(id) is { File: { } old } && File.Exists(old) && Author(new ZipArchive(new MemoryStream(File.ReadAllBytes(old)))) != author) {
            return (1, head + "install failed[118, -5], reason: Author certificate not match\n");
        }
        await tv.StopDebugAsync(id);
        Directory.CreateDirectory(tv.PackageDir);
        var stored = Path.Combine(tv.PackageDir, id + ".wgt");
        await File.WriteAllBytesAsync(stored, bytes);
        lock (tv.Apps) {
            tv.Apps.RemoveAll(p => p.Id == id);
            tv.Apps.Add(new TvApp { Id = id, Name = name!, Version = version!, Package = package, File = stored });
        }
        Console.WriteLine($"[TV {tv.Address}] installed {id} {version}");
        var cb = $"__return_cb req_id[1] pkg_type[wgt] pkgid[{package}]";
        return (0, head + $"{cb} key[start] val[install]\n" +
            string.Concat(new[] { 25, 50, 75, 100 }.Select(p => $"{cb} key[install_percent] val[{p}]\n")) +
            $"{cb} key[end] val[ok]\nspend time for pkgcmd is {Random.Shared.Next(900, 2500)}ms\ninstall completed\n");
    }

    // The author's certificate: the first X509Certificate of author-signature.xml.
    private static string? Author(ZipArchive zip) {
        try {
            return zip.GetEntry("author-signature.xml") is { } entry
                ? XDocument.Load(entry.Open()).Descendants().FirstOrDefault(e => e.Name.LocalName == "X509Certificate")?.Value : null;
        } catch (System.Xml.XmlException) {
            return null;
        }
    }
}
