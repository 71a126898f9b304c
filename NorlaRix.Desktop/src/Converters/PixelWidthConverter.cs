using System;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace NorlaRix.Desktop.Converters;

/// <summary>
/// Converts a pixel width to a pixel <see cref="GridLength"/> and back. A width that is
/// not a positive <c>double</c> becomes zero; only absolute lengths convert back.
/// </summary>
public sealed class PixelWidthConverter : IValueConverter
{
    public static readonly PixelWidthConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Zero, negative values and non-double inputs all give a zero-width pixel column, for
        // example -5.0 becomes 0 px.
        return new GridLength(value is double d && d > 0 ? d : 0.0, GridUnitType.Pixel);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Star and Auto lengths leave the source unchanged, because their Value is not a pixel
        // count.
        return value is GridLength { IsAbsolute: true } gl ? (object)gl.Value : BindingOperations.DoNothing;
    }
}
