/*
 * Shows modal confirmation dialogs over an owner window by building a ConfirmPrompt from each
 * public call and routing it through AskAsync. The plain and typed-phrase variants reduce the
 * answer to a bool through ShowAsync, while the option variant returns the full ConfirmAnswer.
 * Owner must be set before any call; while it is null, every request is declined without showing
 * anything.
 */
using Avalonia.Controls;
using NorlaRix.Desktop.Views.Dialogs;

namespace NorlaRix.Desktop.Services;

/// <summary>The desktop, themed, modal take on <see cref="IConfirmationService"/>.</summary>
public sealed class ConfirmationService : IConfirmationService
{
    public Window? Owner { get; set; }

    /// <summary>
    /// A null cancelText falls back to the localized Dialog_Cancel label; any other value,
    /// including an empty string, is used as given.
    /// </summary>
    public Task<bool> ConfirmAsync(string title, string message, string confirmText,
        bool destructive = false, string? icon = null, string? cancelText = null)
        => ShowAsync(new ConfirmPrompt(title, message, confirmText, destructive)
        {
            IconOverride = icon,
            CancelText = cancelText ?? Localization.Loc.Get("Dialog_Cancel"),
        });

    /// <summary>
    /// Unlike ConfirmAsync, destructive defaults to true here, and the cancel label is always the
    /// localized default.
    /// </summary>
    public Task<bool> ConfirmTypedAsync(string title, string message, string confirmText,
        string requiredPhrase, bool destructive = true, string? hint = null, string? nudge = null)
        => ShowAsync(new ConfirmPrompt(title, message, confirmText, destructive)
        {
            CancelText = Localization.Loc.Get("Dialog_Cancel"),
            RequiredPhrase = requiredPhrase,
            TypeHint = hint,
            Nudge = nudge,
        });

    public Task<ConfirmAnswer> ConfirmWithOptionAsync(string title, string message, string confirmText,
        string optionText, bool optionDefault = false, string? requiredPhrase = null,
        bool destructive = true, string? hint = null, string? nudge = null)
        => AskAsync(new ConfirmPrompt(title, message, confirmText, destructive)
        {
            CancelText = Localization.Loc.Get("Dialog_Cancel"),
            RequiredPhrase = requiredPhrase,
            TypeHint = hint,
            Nudge = nudge,
            OptionText = optionText,
            OptionDefault = optionDefault,
        });

    private async Task<bool> ShowAsync(ConfirmPrompt prompt) => (await AskAsync(prompt)).Confirmed;

    private async Task<ConfirmAnswer> AskAsync(ConfirmPrompt prompt)
    {
        if (Owner is null)
        {
            return ConfirmAnswer.Declined;
        }

        var dialog = new ConfirmDialog { DataContext = prompt };
        // Closing the dialog without a result yields null, which is read as Declined, so callers
        // never receive a null answer.
        return await dialog.ShowDialog<ConfirmAnswer?>(Owner) ?? ConfirmAnswer.Declined;
    }
}
