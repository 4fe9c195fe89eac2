using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvoTor.Helpers;

/// <summary>Every setting the program reads or binds, kept as one JSON file in the data folder.
/// Addresses of outside hosts are settings too, so a run can point them at the stand-ins.</summary>
public sealed class AppSettings
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private static AppSettings? _default;

    public static AppSettings Default => _default ??= Load();

    /// <summary>ApplicationData/TorvoTor (on Linux it follows XDG_CONFIG_HOME).</summary>
    public static string DataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorvoTor");

    public static string LogsFolder => Path.Combine(DataFolder, "logs");

    public static string FilePath => Path.Combine(DataFolder, "settings.json");

    [JsonIgnore]
    public string AppVersion => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    // ----- outside hosts -----
    public string GitHubApiUrl { get; set; } = "https://api.github.com";
    public string CatalogUrl { get; set; } = "https://raw.githubusercontent.com/TorvoTor/tizen-community-packages/main/packages.json";
    public string SamsungAccountUrl { get; set; } = "https://account.samsung.com";
    public string CertificateAuthorityUrl { get; set; } = "https://dev.tizen.samsung.com/apis/v2/authors";
    public string LicenseServerUrl { get; set; } = "https://license.torvotor.app";
    /// <summary>The /24 the scan probes, e.g. "127.0.0"; empty: each local IPv4 interface's /24.</summary>
    public string ScanSubnet { get; set; } = string.Empty;

    // ----- general -----
    public string Language { get; set; } = "en";
    public bool FollowSystemLanguage { get; set; } = true;
    public bool DarkMode { get; set; }
    public string TvIp { get; set; } = string.Empty;
    public bool BetaUpdates { get; set; }

    // ----- installing -----
    /// <summary>"automatic", "samsung" or "own".</summary>
    public string CertificateType { get; set; } = "automatic";
    public string OwnCertificatePath { get; set; } = string.Empty;
    public string OwnCertificatePassword { get; set; } = string.Empty;
    public bool ForceSamsungLogin { get; set; }
    public bool DeletePrevious { get; set; }
    public bool TryOverwrite { get; set; } = true;
    public bool LaunchOnInstall { get; set; } = true;
    public bool KeepWgtFile { get; set; }

    // ----- advanced -----
    /// <summary>"stable" or "beta".</summary>
    public string ReleaseChannel { get; set; } = "stable";
    public string GitHubToken { get; set; } = string.Empty;
    /// <summary>Extra TV DUIDs for the distributor certificate, one a line.</summary>
    public string TvDuids { get; set; } = string.Empty;

    // ----- per app (put into that app's package at install) -----
    public bool TizenTubeEnabled { get; set; }
    public string TizenTubeServerUrl { get; set; } = string.Empty;
    public string JellyfinServerUrl { get; set; } = string.Empty;
    /// <summary>The TV app's channels: a JSON array of {"name","url"}.</summary>
    public string TvAppChannelsJson { get; set; } = string.Empty;
    public string CameraPipConfigJson { get; set; } = string.Empty;
    /// <summary>A PNG every installed app gets as its icon; empty keeps each app's own.</summary>
    public string AppIconPath { get; set; } = string.Empty;

    // ----- catalog -----
    public List<string> Favorites { get; set; } = new();
    public List<string> AutoUpdateApps { get; set; } = new();

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine($"[Settings] Couldn't read {FilePath}: {ex.Message}");
        }
        return new AppSettings();
    }

    public void Save()
    {
        Directory.CreateDirectory(DataFolder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
    }

    /// <summary>Replaces the settings in use with these (backup import) and saves them.</summary>
    public static void Replace(AppSettings settings)
    {
        _default = settings;
        settings.Save();
    }
}
