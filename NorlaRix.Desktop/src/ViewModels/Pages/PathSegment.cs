namespace NorlaRix.Desktop.ViewModels.Pages;

/// <summary>
/// Both flags may be set at once; IsPlain requires both false.
/// </summary>
public sealed record PathSegment(string Text, bool IsParam, bool IsEmphasis)
{
    /// <summary>True when this segment is plain terrain — no special styling.</summary>
    public bool IsPlain => !IsParam && !IsEmphasis;
}
