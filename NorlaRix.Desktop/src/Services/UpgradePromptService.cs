/*
 * Shows a confirmation offering an upgrade and, when it is accepted, navigates to the licence
 * page; the returned boolean tells the caller whether the viewer accepted. The confirm button
 * falls back to the Limit_Upgrade text when none is passed, and the cancel button always reads
 * Limit_NotNow.
 */
using NorlaRix.Core.Abstractions;
using NorlaRix.Desktop.Localization;
using NorlaRix.Desktop.ViewModels.Pages;

namespace NorlaRix.Desktop.Services;

/// <summary>
/// Asks whether to open the licence page, and navigates to it on a yes.
/// </summary>
public sealed class UpgradePromptService : IUpgradePrompt
{
    private readonly IConfirmationService _confirm;
    private readonly INavigationService _navigation;
    private readonly LicenseViewModel _license;

    public UpgradePromptService(
        IConfirmationService confirm,
        INavigationService navigation,
        LicenseViewModel license)
    {
        _confirm = confirm ?? throw new ArgumentNullException(nameof(confirm));
        _navigation = navigation ?? throw new ArgumentNullException(nameof(navigation));
        _license = license ?? throw new ArgumentNullException(nameof(license));
    }

    public async Task<bool> OfferAsync(string title, string message, string? confirmText = null)
    {
        var chose = await _confirm.ConfirmAsync(
            title,
            message,
            confirmText ?? Loc.Get("Limit_Upgrade"),
            icon: "fa-solid fa-gem",
            cancelText: Loc.Get("Limit_NotNow"));

        // Each accepted offer navigates to the same injected LicenseViewModel instance.
        if (chose) { _navigation.NavigateTo(_license); }
        return chose;
    }
}
