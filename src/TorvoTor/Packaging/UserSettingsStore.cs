using System.Text.Json;
using System.Text.RegularExpressions;
using TorvoTor.Helpers;
using TorvoTor.Models;

namespace TorvoTor.Packaging;

/// <summary>The values given for an app's declared fields: checked, and kept per app in the data folder
/// so the next install asks with them filled in.</summary>
public static class UserSettingsStore
{
    public const string Missing = "missing", Invalid = "invalid";

    /// <summary>Null when the value is fine, else <see cref="Missing"/> or <see cref="Invalid"/>.</summary>
    public static string? Validate(UserSettingsField field, string? value)
    {
        var text = value?.Trim() ?? string.Empty;
        if (text.Length == 0) return field.Required ? Missing : null;
        return field.Pattern is { Length: > 0 } pattern && !Regex.IsMatch(text, pattern) ? Invalid : null;
    }

    public static string Message(UserSettingsField field, string problem, Func<string, string> localize) =>
        string.Format(localize(problem == Missing ? "errFieldRequired" : "errFieldInvalid"), field.Label);

    private static string PathOf(string appId) =>
        Path.Combine(AppSettings.DataFolder, "apps", string.Concat(appId.Split(Path.GetInvalidFileNameChars())) + ".json");

    public static IReadOnlyDictionary<string, string> Load(string appId)
    {
        try
        {
            var path = PathOf(appId);
            if (File.Exists(path))
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new();
        }
        catch (JsonException) { }
        return new Dictionary<string, string>();
    }

    public static void Save(string appId, IReadOnlyDictionary<string, string> values)
    {
        var path = PathOf(appId);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(values));
    }
}
