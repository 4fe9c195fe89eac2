using System.Text.Json.Serialization;
using TorvoTor.Models;

namespace TorvoTor.Catalog;

/// <summary>One app of the community catalog as the catalog file lists it: the contribution's fields
/// (see <see cref="AppContribution"/>) and what the catalog adds to them.</summary>
public sealed class CatalogApp : AppContribution
{
    [JsonPropertyName("root")] public bool Root { get; set; }
    [JsonPropertyName("developer")] public string Developer { get; set; } = "";
    [JsonPropertyName("screenshot")] public string Screenshot { get; set; } = "";
    /// <summary>"tizentube", "jellyfin", "tvapp" or "camerapip": whose per-app settings go into the package.</summary>
    [JsonPropertyName("settings_key")] public string SettingsKey { get; set; } = "";
    /// <summary>The details the app asks for before it is installed, if any.</summary>
    [JsonIgnore] public UserSettingsSpec? UserSettings { get; set; }
}
