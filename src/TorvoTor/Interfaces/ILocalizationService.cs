namespace TorvoTor.Interfaces;

/// <summary>The program's texts in the current language.</summary>
public interface ILocalizationService
{
    /// <summary>Language codes with a string table, e.g. "en", "de".</summary>
    IReadOnlyList<string> Languages { get; }

    string CurrentLanguage { get; }

    event EventHandler? LanguageChanged;

    string GetString(string key);

    void SetLanguage(string code);
}
