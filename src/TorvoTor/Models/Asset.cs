namespace TorvoTor.Models;

/// <summary>A release asset that can be installed.</summary>
public sealed record Asset(string Name, string DownloadUrl, long Size);
