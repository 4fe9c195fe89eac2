using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorvoTor.Helpers;

namespace TorvoTor.Packaging;

/// <summary>Puts what the user set for an app into its package: the per-app settings (a JSON file named by the
/// app's settings key), the values of its declared fields (user-settings.json) and the chosen app icon.</summary>
public static class PackageInjector
{
    public const string UserSettingsFile = "user-settings.json";

    public static void Inject(WidgetPackage package, string settingsKey, IReadOnlyDictionary<string, string> values, AppSettings settings)
    {
        var files = package.Files;
        JsonObject? config = settingsKey switch
        {
            "tizentube" when settings.TizenTubeEnabled || settings.TizenTubeServerUrl.Length > 0 =>
                new() { ["enabled"] = settings.TizenTubeEnabled, ["serverUrl"] = settings.TizenTubeServerUrl },
            "jellyfin" when settings.JellyfinServerUrl.Length > 0 => new() { ["serverUrl"] = settings.JellyfinServerUrl },
            "tvapp" when Channels(settings.TvAppChannelsJson) is { } channels => new() { ["channels"] = channels },
            _ => null
        };
        if (config != null) files[settingsKey + ".json"] = Encoding.UTF8.GetBytes(config.ToJsonString());
        if (settingsKey == "camerapip") CameraPipConfigInjector.Inject(files, settings.CameraPipConfigJson);
        if (values.Count > 0) files[UserSettingsFile] = JsonSerializer.SerializeToUtf8Bytes(values);
        if (settings.AppIconPath is { Length: > 0 } icon && File.Exists(icon) && package.IconPath is { } src && files.ContainsKey(src))
            files[src] = File.ReadAllBytes(icon);
    }

    private static JsonArray? Channels(string json)
    {
        try { return string.IsNullOrWhiteSpace(json) ? null : JsonNode.Parse(json) as JsonArray; }
        catch (JsonException) { return null; }
    }
}
