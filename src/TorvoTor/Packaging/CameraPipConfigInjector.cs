/*
 * Converts Camera PiP settings between JSON text and CameraPipSettings. ParseSettingsJson reads
 * stored text and returns the defaults for blank, non-object or malformed input. ToJson writes
 * settings back. Both cap the camera list at MaxCameras, so a round trip holds at most four
 * cameras.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using TorvoTor.Models;

namespace TorvoTor.Packaging;

/// <summary>The Camera PiP settings as JSON: kept in the settings and put into the app's package.</summary>
public static partial class CameraPipConfigInjector
{
    public const int MaxCameras = 4;

    /// <summary>The settings in the JSON; defaults (no cameras, tiled, sound on) for empty or bad text.</summary>
    public static CameraPipSettings ParseSettingsJson(string? json)
    {
        var fallback = new CameraPipSettings(Array.Empty<CameraPipCamera>(), "tiled", true);
        if (string.IsNullOrWhiteSpace(json)) return fallback;
        try
        {
            if (JsonNode.Parse(json) is not JsonObject root) return fallback;
            // Entries that are not objects are skipped, missing fields become empty strings, and
            // only the first MaxCameras are kept.
            var cameras = (root["cameras"] as JsonArray ?? new JsonArray())
                .OfType<JsonObject>()
                .Select(c => new CameraPipCamera((string?)c["name"] ?? "", (string?)c["videoUrl"] ?? "", (string?)c["mjpegUrl"] ?? ""))
                .Take(MaxCameras).ToList();
            // Any mosaicStyle other than "overlay", including none, reads as "tiled"; a sound that
            // is missing or not a boolean, such as "no", reads as true.
            var style = (string?)root["mosaicStyle"] is "overlay" ? "overlay" : "tiled";
            return new CameraPipSettings(cameras, style, root["sound"] is JsonValue v && v.TryGetValue(out bool sound) ? sound : true);
        }
        catch (JsonException)
        {
            return fallback;
        }
    }

    public static string ToJson(CameraPipSettings settings) => new JsonObject
    {
        ["cameras"] = new JsonArray(settings.Cameras.Take(MaxCameras).Select(c => (JsonNode)new JsonObject
        {
            ["name"] = c.Name, ["videoUrl"] = c.VideoUrl, ["mjpegUrl"] = c.MjpegUrl
        }).ToArray()),
        ["mosaicStyle"] = settings.MosaicStyle,
        ["sound"] = settings.Sound
    }.ToJsonString();
}
