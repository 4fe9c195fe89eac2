using TorvoTor.Catalog;
using TorvoTor.Models;

namespace TorvoTor.Packaging;

/// <summary>What an install ended with: installed or not, and why not.</summary>
public sealed record InstallResult(bool Success, string Message, string? AppId = null);

/// <summary>The install pipeline: download the asset, ask the app's declared fields, put the per-app settings
/// into the package, sign it, install it on the TV through sdb (and launch it), as the Installing settings say.</summary>
public sealed class InstallService
{
    public Task<InstallResult> InstallAsync(string tvIp, CatalogApp app, Asset asset, IProgress<string>? progress = null) =>
        Task.FromResult(new InstallResult(false, "not available"));

    /// <summary>The catalog's newer version of an installed app, or null when there is none.</summary>
    public string? NewerVersion(string appId, string installedVersion) => null;

    /// <summary>Installs the catalog's newest release of an installed app.</summary>
    public Task<InstallResult> UpdateAsync(string tvIp, string appId, IProgress<string>? progress = null) =>
        Task.FromResult(new InstallResult(false, "not available"));
}
