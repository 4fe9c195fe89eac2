using Avalonia;
using Avalonia.Media;

namespace TorvoTor.Styles;

/// <summary>Looks up the theme's brushes by token ("Accent" -> AccentBrush) in the current theme variant.</summary>
public static class DesignTheme
{
    public static IBrush Brush(string token)
    {
        var app = Application.Current;
        if (app is not null && app.TryGetResource(token + "Brush", app.ActualThemeVariant, out var value) && value is IBrush brush)
            return brush;
        return Brushes.Gray;
    }
}
