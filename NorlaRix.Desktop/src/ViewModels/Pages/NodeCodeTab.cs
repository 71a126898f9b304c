using Avalonia.Media;

namespace NorlaRix.Desktop.ViewModels.Pages;

/// <summary>
/// One code tab inside a node card.
/// </summary>
public sealed record NodeCodeTab(
    string Label,
    string Code,
    string? File,
    string? Path,
    int StartLine,
    string? DisplayName,
    string? DisplayPath,
    string? Icon,
    IBrush? IconBrush);

/// <summary>
/// A short fact about a node, with a Section label so the UI can group facts.
/// </summary>
public sealed record NodeHoverFact(string Text, string Section)
{
    /// <summary>
    /// A fact with no space, or with a slash, backslash, arrow, "::" or "@", counts as code, so
    /// "calls A::B" is code and an empty Text is too.
    /// </summary>
    public bool IsCode => !Text.Contains(' ')
        || Text.Contains('/')
        || Text.Contains('\\')
        || Text.Contains('→')
        || Text.Contains("::", StringComparison.Ordinal)
        || Text.Contains('@');

    /// <summary>
    /// Always the exact opposite of IsCode, so every fact is either code or prose, never both.
    /// </summary>
    public bool IsProse => !IsCode;
}

/// <summary>
/// Values shown when hovering a node in the map.
/// </summary>
public sealed record HoverCard(
    string Title,
    string Subtitle,
    string File,
    string Code,
    string Path,
    int StartLine);
