using System.Globalization;
using Avalonia;

namespace NorlaRix.Desktop.Localization;

/// <summary>Reads a string from the dictionary <see cref="LocalizationManager"/> merged into the application.</summary>
public static class Loc
{
    /// <summary>The string for <paramref name="key"/> in the current language, or the key itself when none is defined.</summary>
    public static string Get(string key) =>
        Application.Current?.TryGetResource(key, null, out var value) == true && value is string text ? text : key;

    public static string Format(string key, params object?[] args) =>
        string.Format(CultureInfo.CurrentCulture, Get(key), args);
}
