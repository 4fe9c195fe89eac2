using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using TorvoTor.Styles;

namespace TorvoTor.ViewModels;

/// <summary>A contribute row: its texts follow the language, a click opens its URL.</summary>
public partial class SettingsLinkRow : ObservableObject
{
    public string LabelKey { get; }
    public string SummaryKey { get; }
    public string TileToken { get; }
    public string? IconData { get; }
    public string Url { get; }
    public IBrush TileBrush => DesignTheme.Brush(TileToken);

    [ObservableProperty]
    private string label = string.Empty;

    [ObservableProperty]
    private string summary = string.Empty;

    public SettingsLinkRow(string labelKey, string summaryKey, string tileToken, string? iconData, string url)
    {
        LabelKey = labelKey;
        SummaryKey = summaryKey;
        TileToken = tileToken;
        IconData = iconData;
        Url = url;
    }
}

/// <summary>An app under App customization: its name and the editor its page shows.</summary>
public partial class SettingsAppRow : ObservableObject
{
    private readonly Func<string> _name;

    public object Editor { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Initial))]
    private string name = string.Empty;

    public string Initial => string.IsNullOrEmpty(Name) ? "?" : Name[..1].ToUpperInvariant();

    public SettingsAppRow(Func<string> name, object editor)
    {
        _name = name;
        Editor = editor;
        Name = name();
    }

    public void RefreshDisplayName() => Name = _name();
}

/// <summary>One language that has a string table.</summary>
public sealed record LanguageOption(string Code, string DisplayName)
{
    public override string ToString() => DisplayName;
}

/// <summary>One choice of a combo box: the stored value and the shown name.</summary>
public sealed record NamedOption(string Value, string DisplayName)
{
    public override string ToString() => DisplayName;
}

/// <summary>A signing certificate (.p12) found in the data folder.</summary>
public sealed record CertificateFile(string Path, string Name)
{
    public override string ToString() => Name;
}
