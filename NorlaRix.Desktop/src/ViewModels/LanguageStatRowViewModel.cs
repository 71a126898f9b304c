using Avalonia.Media;
using NorlaRix.Core.Workspace;

namespace NorlaRix.Desktop.ViewModels;

/// <summary>
/// One row of the per-language breakdown: a swatch, the distribution
/// bar (sized by <see cref="LanguageStat.Share"/>) and the file /
/// symbol counts beside it.
/// </summary>
public sealed class LanguageStatRowViewModel
{
    public LanguageStatRowViewModel(LanguageStat s)
    {
        Language = s.Language;
        // Counts are formatted here, once, so the view does no string
        // work per binding evaluation.
        FilesText = $"{s.Files} file{(s.Files == 1 ? "" : "s")}";
        // N0 groups digits by the current culture, e.g. 12345 becomes "12,345 sym" in en-US.
        SymbolsText = $"{s.Symbols:N0} sym";
        // Share is a fraction of 1, so 0.456 shows as "46%".
        SharePct = $"{(int)System.Math.Round(s.Share * 100)}%";
        // A sliver is always visible even at a 0.4% share — a row of
        // zero-width bars would suggest the column is broken.
        BarWidth = System.Math.Max(4, System.Math.Round(s.Share * 200));
        var c = LanguagePalette.ColorFor(s.Language);
        Accent = new SolidColorBrush(c);
        // Alpha 38 of 255 (about 15%) gives a faint wash of the same hue, matching the soft
        // brushes in SymbolKindPalette.
        AccentSoft = new SolidColorBrush(Color.FromArgb(38, c.R, c.G, c.B));
    }

    public string Language { get; }
    public string FilesText { get; }
    public string SymbolsText { get; }
    public string SharePct { get; }
    public double BarWidth { get; }

    /// <summary>
    /// Solid chip colour for the language.
    /// </summary>
    public IBrush Accent { get; }
    public IBrush AccentSoft { get; }
}
