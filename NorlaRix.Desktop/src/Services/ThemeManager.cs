/*
 * Tracks the current app theme, pushes it to the running Avalonia application, and can save it to
 * settings. ApplyInitial restores the stored theme without saving it; SetTheme applies the theme
 * and saves it.
 */
using Avalonia;
using Avalonia.Styling;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Settings;

namespace NorlaRix.Desktop.Services;

public sealed class ThemeManager
{
    private readonly ISettingsStore _settings;

    public ThemeManager(ISettingsStore settings) => _settings = settings;

    public AppTheme Current { get; private set; }

    public void ApplyInitial() => Apply(_settings.Load().Theme, persist: false);

    public void SetTheme(AppTheme theme) => Apply(theme, persist: true);

    private void Apply(AppTheme theme, bool persist)
    {
        Current = theme;
        // Without an application instance, only Current changes.
        if (Application.Current is { } app)
        {
            // Any theme other than Light maps to Dark.
            app.RequestedThemeVariant = theme == AppTheme.Light ? ThemeVariant.Light : ThemeVariant.Dark;
        }

        if (persist)
        {
            // Reloads settings and replaces only Theme, keeping other stored values.
            _settings.Save(_settings.Load() with { Theme = theme });
        }
    }
}
