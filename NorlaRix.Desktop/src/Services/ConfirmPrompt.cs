using NorlaRix.Desktop.Localization;

namespace NorlaRix.Desktop.Services;

/// <summary>
/// The confirm brush always follows IsDestructive, even when IconOverride changes the icon.
/// </summary>
public sealed record ConfirmPrompt(string Title, string Message, string ConfirmText, bool IsDestructive)
{
    // Semantic accent only when the action IS destructive; otherwise neutral accent.
    public string ConfirmBrushKey => IsDestructive ? "ErrorBrush" : "AccentBrush";

    // A caller may override the icon; otherwise it follows the destructive flag.
    public string? IconOverride { get; init; }
    public string Icon => IconOverride ?? (IsDestructive
        ? "fa-solid fa-trash-can"
        : "fa-solid fa-circle-question");

    // True for an upgrade offer (gem icon).
    public bool IsOffer => IconOverride == "fa-solid fa-gem";

    // Cancel/keep button label; a caller may override it.
    public string CancelText { get; init; } = Loc.Get("Dialog_Cancel");

    // The exact phrase the user must type to unlock the confirm button, plus optional hint
    // and nudge texts. Empty on ordinary prompts.
    public string? RequiredPhrase { get; init; }
    public string? TypeHint { get; init; }
    public string? Nudge { get; init; }

    /// <summary>
    /// Null and empty both count as no phrase, so no typing is required.
    /// </summary>
    public bool RequiresTyping => !string.IsNullOrEmpty(RequiredPhrase);
    /// <summary>
    /// Nudge is checked on its own, separately from RequiredPhrase.
    /// </summary>
    public bool HasNudge => !string.IsNullOrEmpty(Nudge);

    // Optional per-confirm checkbox. Empty label = no checkbox.
    public string? OptionText { get; init; }
    /// <summary>
    /// Starting checked state for the optional checkbox.
    /// </summary>
    public bool OptionDefault { get; init; }
    public bool HasOption => !string.IsNullOrEmpty(OptionText);
}
