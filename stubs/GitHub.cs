// Stands in for GitHub (releases API and asset downloads under /github), the community catalog and its files.
using System.IO.Compression;
using System.Net;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.StaticFiles;

namespace TorvoTor.Stubs;

internal static class GitHub {
    public static void Map(WebApplication app, StandInOptions options) {
        var root = Path.Combine(options.DataDir, "github");
        var site = $"http://127.0.0.1:{options.ServicesPort}/github";
        var notFound = Results.Json(new { message = "Not Found" }, statusCode: 404);
        app.Use(async (ctx, next) => {
            if (ctx.Request.Path.StartsWithSegments("/github")) {
                Console.WriteLine($"[GitHub] {ctx.Request.Method} {ctx.Request.Path} " +
                    $"({(ctx.Request.Headers.Authorization.Count > 0 ? "with" : "no")} Authorization header)");
            }
            await next();
        });

        // Newest first: one release per tag folder, its release.json plus its assets (a folder is served zipped).
        JsonObject[] Releases(string owner, string repo) {
            var dir = Path.Combine(root, owner, repo);
            return !Directory.Exists(dir) || owner.Contains("..") || repo.Contains("..") ? [] : Directory.GetDirectories(dir).Select(d => {
                var tag = Path.GetFileName(d);
                var r = JsonNode.Parse(File.ReadAllText(Path.Combine(d, "release.json")))!.AsObject();
                r["tag_name"] = tag;
                r["draft"] = false;
                r["html_url"] = $"{site}/html/{owner}/{repo}/releases/tag/{tag}";
                r["assets"] = new JsonArray(Directory.GetFileSystemEntries(d).Order()
                    .Where(p => Path.GetFileName(p) != "release.json")
                    .Select(p => (JsonNode)new JsonObject {
                        ["name"] = Path.GetFileName(p),
                        ["size"] = Directory.Exists(p) ? Zip(p).Length : new FileInfo(p).Length,
                        ["content_type"] = Directory.Exists(p) || p.EndsWith(".zip") ? "application/zip" : "application/octet-stream",
                        ["browser_download_url"] = $"{site}/download/{owner}/{repo}/{tag}/{Path.GetFileName(p)}"
                    }).ToArray());
                return r;
            }).OrderByDescending(r => (string?)r["published_at"]).ToArray();
        }

        // An owner or repo with no release folders gives 404 here, whereas GitHub returns an empty
        // array for an existing repository. This stub also returns all releases at once and
        // ignores the page and per_page paging that GitHub applies.
        app.MapGet("/github/repos/{owner}/{repo}/releases", (string owner, string repo) =>
            Releases(owner, repo) is { Length: > 0 } all ? Results.Json(all) : notFound);
        app.MapGet("/github/html/{owner}/{repo}/releases/tag/{tag}", (string owner, string repo, string tag) =>
            Releases(owner, repo).FirstOrDefault(r => (string?)r["tag_name"] == tag) is { } r
                ? Results.Content($"<h1>{WebUtility.HtmlEncode((string?)r["name"])}</h1><pre>{WebUtility.HtmlEncode((string?)r["body"])}</pre>", "text/html")
                : notFound);
        app.MapGet("/github/download/{owner}/{repo}/{tag}/{name}", (string owner, string repo, string tag, string name) => {
            var path = Path.Combine(root, owner, repo, tag, name);
            return string.Concat(owner, repo, tag, name).Contains("..") ? notFound
                : Directory.Exists(path) ? Results.File(Zip(path), "application/octet-stream", name)
                : File.Exists(path) ? Results.File(path, "application/octet-stream", name) : notFound;
        });

        app.MapGet("/catalog.json", () => Results.File(Path.Combine(options.DataDir, "catalog.json"), "application/json"));
        app.MapGet("/files/{name}", (string name) => {
            var path = Path.Combine(options.DataDir, "files", Path.GetFileName(name));
            return File.Exists(path) ? Results.File(path, new FileExtensionContentTypeProvider().TryGetContentType(path, out var type)
                ? type : "application/octet-stream") : Results.NotFound();
        });
    }

    private static byte[] Zip(string dir) {
        using var zip = new MemoryStream();
        ZipFile.CreateFromDirectory(dir, zip);
        return zip.ToArray();
    }
}
