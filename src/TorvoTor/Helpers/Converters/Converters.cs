/*
 * Value converters for bindings. Two compare a value's text with the converter parameter by
 * ordinal equality, and one maps a TV log status word to a theme brush key. All three are one-way,
 * and ConvertBack throws NotSupportedException.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using TorvoTor.Styles;

namespace TorvoTor.Helpers.Converters;

/// <summary>True when the value's text equals the parameter.</summary>
public sealed class StringEqualsConverter : IValueConverter
{
    /// <summary>
    /// Both sides go through ToString, so a null value and a null parameter compare equal. Case
    /// matters: "Ok" against "ok" gives false.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        string.Equals(value?.ToString(), parameter?.ToString(), StringComparison.Ordinal);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>True when the value's text differs from the parameter.</summary>
public sealed class StringNotEqualsConverter : IValueConverter
{
    /// <summary>
    /// This is the exact negation of StringEqualsConverter, so null against null gives false here.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        !string.Equals(value?.ToString(), parameter?.ToString(), StringComparison.Ordinal);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>A TV log status ("ok", "warn", "error", ...) as the theme's brush for it.</summary>
public sealed class TvLogStatusToBrushConverter : IValueConverter
{
    /// <summary>
    /// The status is lowercased with the invariant culture before matching, so "WARNING" gives
    /// "Warn". Null, and any word not listed such as "info", falls to "Muted".
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        DesignTheme.Brush(value?.ToString()?.ToLowerInvariant() switch
        {
            "ok" or "connected" => "Ok",
            "warn" or "warning" => "Warn",
            "error" or "failed" => "Bad",
            _ => "Muted"
        });

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
