using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace LorviDex.Avalonia.Converters;

/// <summary>
/// "#RRGGBB" (or any colour Avalonia parses) to a brush; unreadable values give no brush.
/// </summary>
public sealed class HexStringToBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is string text && Color.TryParse(text, out var color) ? new SolidColorBrush(color) : null;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException("One-way converter");
}

/// <summary>
/// A percentage (0–100) to a width: the share of the full width given as the parameter.
/// </summary>
public sealed class PercentToWidthConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var percent = System.Convert.ToDouble(value ?? 0, CultureInfo.InvariantCulture);
        var full = System.Convert.ToDouble(parameter ?? 100, CultureInfo.InvariantCulture);
        return Math.Clamp(percent, 0, 100) / 100 * full;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException("One-way converter");
}
