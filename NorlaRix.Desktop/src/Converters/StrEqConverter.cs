using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace NorlaRix.Desktop.Converters;

/// <summary>
/// True when the bound value equals the converter parameter (ordinal). Converts one way only.
/// </summary>
public sealed class StrEqConverter : IValueConverter
{
    public static readonly StrEqConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A non-string value or parameter turns into null, so two non-strings compare as equal and
        // give true.
        return string.Equals(value as string, parameter as string, StringComparison.Ordinal);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Two-way bindings to this converter throw as soon as the target changes.
        throw new NotSupportedException();
    }
}
