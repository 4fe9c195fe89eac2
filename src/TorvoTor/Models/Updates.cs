/*
 * Carries what an update check found and the three ways the update dialog can close.
 */
namespace TorvoTor.Models;

/// <summary>What the update check found.</summary>
public sealed record UpdateCheckResult(string CurrentVersion, string LatestVersion, string ReleaseNotes, string ReleaseUrl,
    string? DownloadUrl, bool IsNewer);

public enum UpdateDialogChoice { RemindLater, OpenReleasePage, Download }
