/*
 * Swaps which language resource dictionary is merged into the running application, removing the
 * one it last added and notifying listeners.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.Styling;
using NorlaRix.Core.Settings;

namespace NorlaRix.Desktop.Localization;

/// <summary>Swaps the active string resources merged into the application.</summary>
public static class LocalizationManager
{
    private const string BaseUri = "avares://NorlaRix.Desktop/";
    private static readonly Uri EnglishUri = new("avares://NorlaRix.Desktop/Strings/Strings.en.axaml");
    private static readonly Uri FrenchUri = new("avares://NorlaRix.Desktop/Strings/Strings.fr.axaml");

    /// <summary>
    /// Remembered so the next switch removes only this class's dictionary, not other merged ones.
    /// </summary>
    private static ResourceInclude? _current;

    public static AppLanguage CurrentLanguage { get; private set; } = AppLanguage.English;

    public static event Action? LanguageChanged;

    public static void SetLanguage(AppLanguage language)
    {
        // With no running application, nothing changes, including CurrentLanguage.
        if (Application.Current is not { } app)
            return;

        // Any language but French falls back to English.
        var uri = language == AppLanguage.French ? FrenchUri : EnglishUri;
        var include = new ResourceInclude(new Uri(BaseUri)) { Source = uri };

        if (_current is not null)
            app.Resources.MergedDictionaries.Remove(_current);

        app.Resources.MergedDictionaries.Add(include);
        _current = include;
        CurrentLanguage = language;
        // Raised last, so handlers see the new CurrentLanguage and resources.
        LanguageChanged?.Invoke();
    }
}
