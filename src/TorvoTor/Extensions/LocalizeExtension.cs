using System.ComponentModel;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using TorvoTor.Interfaces;
using TorvoTor.Services;

namespace TorvoTor.Extensions;

/// <summary><c>{ext:Localize key}</c>: the key's text in the current language, following changes.</summary>
public sealed class LocalizeExtension : MarkupExtension
{
    public LocalizeExtension() { }

    public LocalizeExtension(string key) => Key = key;

    public string Key { get; set; } = string.Empty;

    public override object ProvideValue(IServiceProvider? serviceProvider) =>
        new Binding($"[{Key}]") { Source = LocalizedTexts.Instance, Mode = BindingMode.OneWay };
}

/// <summary>Indexer over the current string table that tells its bindings when the language changes.</summary>
public sealed class LocalizedTexts : INotifyPropertyChanged
{
    public static LocalizedTexts Instance { get; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    public string this[string key] => LocalizationService.Current?.GetString(key) ?? key;

    /// <summary>Follows this service's language from now on and refreshes every text.</summary>
    public void Attach(ILocalizationService service)
    {
        service.LanguageChanged += (_, _) => Refresh();
        Refresh();
    }

    private void Refresh() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
}

public static class LocalizationExtensions
{
    /// <summary>The key's text in the current language.</summary>
    public static string Localized(this string key) => LocalizationService.Current?.GetString(key) ?? key;
}
