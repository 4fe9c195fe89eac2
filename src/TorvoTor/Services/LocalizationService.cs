using System.Globalization;
using System.Text.Json;
using TorvoTor.Helpers;
using TorvoTor.Interfaces;

namespace TorvoTor.Services;

/// <summary>String tables (one JSON file per language, embedded in the program), with English as
/// the fallback. The language follows the system's when that setting is on.</summary>
public sealed class LocalizationService : ILocalizationService
{
    private readonly Dictionary<string, Dictionary<string, string>> _tables = new();
    private Dictionary<string, string> _current;

    /// <summary>The instance the markup extension and <c>"key".Localized()</c> read.</summary>
    public static ILocalizationService? Current { get; private set; }

    public IReadOnlyList<string> Languages { get; }

    /// <summary>The system's language, e.g. "de" (read once: <see cref="SetLanguage"/> changes the UI culture).</summary>
    public static string SystemLanguage { get; } = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

    public string CurrentLanguage { get; private set; } = "en";

    public event EventHandler? LanguageChanged;

    public LocalizationService()
    {
        var assembly = typeof(LocalizationService).Assembly;
        const string prefix = "TorvoTor.TorvoTor.Localization.Strings.";
        foreach (var name in assembly.GetManifestResourceNames().Where(n => n.StartsWith(prefix)))
        {
            using var stream = assembly.GetManifestResourceStream(name)!;
            _tables[name[prefix.Length..^".json".Length]] =
                JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new();
        }
        Languages = _tables.Keys.OrderBy(k => k == "en" ? "" : k).ToList();
        _current = _tables.GetValueOrDefault("en") ?? new();

        var settings = AppSettings.Default;
        SetLanguage(settings.FollowSystemLanguage && _tables.ContainsKey(SystemLanguage) ? SystemLanguage : settings.Language);
        Current = this;
        Extensions.LocalizedTexts.Instance.Attach(this);
    }

    public string GetString(string key) =>
        _current.TryGetValue(key, out var text) || (_tables.GetValueOrDefault("en")?.TryGetValue(key, out text) ?? false) ? text! : key;

    public void SetLanguage(string code)
    {
        if (!_tables.TryGetValue(code, out var table)) return;
        var changed = code != CurrentLanguage;
        CurrentLanguage = code;
        _current = table;
        CultureInfo.CurrentUICulture = new CultureInfo(code);
        if (changed) LanguageChanged?.Invoke(this, EventArgs.Empty);
    }
}
