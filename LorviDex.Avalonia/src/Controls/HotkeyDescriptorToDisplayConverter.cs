/*
 * A one-way binding converter that turns a hotkey descriptor into display text, passing whether
 * the app runs on macOS. Null or any other value yields an empty string.
 */
using Avalonia.Data.Converters;
using System;
using System.Globalization;
using LorviDex.Services.Hotkey;

namespace LorviDex.Avalonia.Controls;

/// <summary>
/// Converts HotkeyDescriptor to a display string
/// </summary>
public sealed class HotkeyDescriptorToDisplayConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not HotkeyDescriptor descriptor)
            return string.Empty;

        return descriptor.ToDisplayString(OperatingSystem.IsMacOS());
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Display text is never parsed back, so any two-way binding fails here.
        throw new NotSupportedException("One-way converter");
    }
}
