/*
 * Shows the signed-in account, plan, project usage and plan prices, all read live from the auth,
 * license, pricing, project and feature-gate services rather than stored here. When any of those
 * services, or the language, reports a change, the page raises a change for every property so all
 * bindings read again. Sign-in keeps its cancellation source in a field while it runs, so a
 * separate cancel command can stop it. Browser links are not opened here; they go out through an
 * event, and the view opens them.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Common;
using NorlaRix.Core.Licensing;
using NorlaRix.Core.Models;
using NorlaRix.Desktop.Localization;

namespace NorlaRix.Desktop.ViewModels.Pages;

/// <summary>
/// The License page: who is signed in and on which plan, how many projects it holds, the plans
/// with their prices, and the ways to sign in or out, buy or manage (in the browser).
/// </summary>
public sealed partial class LicenseViewModel : PageViewModelBase
{
    private readonly IAuthService _auth;
    private readonly ILicenseService _license;
    private readonly IPricingService _pricing;
    private readonly IProjectManager _projects;
    private readonly IFeatureGate _gate;
    private readonly IExternalLauncher _launcher;
    /// <summary>
    /// Non-null only while a sign-in is running; CancelSignIn reads it, and SignInAsync disposes it
    /// and sets it back to null at the end.
    /// </summary>
    private CancellationTokenSource? _signIn;

    public LicenseViewModel(IAuthService auth, ILicenseService license, IPricingService pricing,
        IProjectManager projects, IFeatureGate gate, IExternalLauncher launcher)
    {
        _auth = auth;
        _license = license;
        _pricing = pricing;
        _projects = projects;
        _gate = gate;
        _launcher = launcher;
        // Posting to the dispatcher runs Refresh on the UI thread whatever thread raises these
        // events; the language event below calls Refresh directly.
        _auth.AuthStateChanged += (_, _) => Dispatcher.UIThread.Post(Refresh);
        _license.Changed += (_, _) => Dispatcher.UIThread.Post(Refresh);
        _pricing.Changed += (_, _) => Dispatcher.UIThread.Post(Refresh);
        _projects.Changed += (_, _) => Dispatcher.UIThread.Post(Refresh);
        LocalizationManager.LanguageChanged += Refresh;
    }

    public bool IsPro => _license.IsPro;
    public bool IsFree => !IsPro;
    public bool IsSignedIn => _auth.IsAuthenticated;
    /// <summary>
    /// Depends on IsSigningIn, which is why the signing-in field notifies this property when it
    /// changes.
    /// </summary>
    public bool CanSignIn => !IsSignedIn && !IsSigningIn;

    public string TierText => Loc.Get(IsPro ? "License_TierPro" : "License_TierFree");
    public string AccountText => _auth.AccountEmail ?? Loc.Get("License_NotSignedIn");

    /// <summary>
    /// Demo projects are left out. With one real project, one demo and MaxProjects 1, the count is
    /// 1 and IsAtLimit is true.
    /// </summary>
    private int ProjectCount => _projects.Projects.Count(p => !p.IsDemo);

    /// <summary>
    /// A null MaxProjects means no cap, so the uncapped text shows only the count.
    /// </summary>
    public string UsageText => _gate.MaxProjects is { } max
        ? Loc.Format("License_UsageCapped", ProjectCount, max)
        : Loc.Format("License_UsageUnlimited", ProjectCount);

    public bool IsAtLimit => _gate.MaxProjects is { } max && ProjectCount >= max;

    public IReadOnlyList<string> FreeFeatures =>
        [Loc.Get("License_Free_OneProject"), Loc.Get("License_Free_Analysis"), Loc.Get("License_Free_Tooling")];

    public IReadOnlyList<string> ProFeatures =>
        [Loc.Get("License_Pro_UnlimitedProjects"), Loc.Get("License_Pro_EverythingInFree"), Loc.Get("License_Pro_SwitchFreely"),
         Loc.Get("License_Pro_SwitchBranches"), Loc.Get("License_Pro_WorkspaceStaysPut")];

    public IReadOnlyList<string> FounderFeatures =>
        [Loc.Get("License_Founder_Everything"), Loc.Get("License_Founder_YoursForever"), Loc.Get("License_Founder_NoRenewal")];

    /// <summary>
    /// Price returns an empty string when the book has no plan for the period, so with no monthly
    /// plan this is just the per-month suffix.
    /// </summary>
    public string MonthlyPrice => Price("monthly", p => p.TotalCents) + Loc.Get("License_PerMonth");
    public string AnnualPrice => Price("annual", p => p.TotalCents) + Loc.Get("License_PerYear");
    public string AnnualNote => Loc.Format("License_PerMonthNote", Price("annual", p => p.PerMonthCents));
    public string FounderPrice => Price("perpetual", p => p.TotalCents);
    /// <summary>
    /// Lets the view hide the founder offer when the price book has no perpetual plan.
    /// </summary>
    public bool HasFounder => _pricing.Current.Plans.Any(p => p.Period == "perpetual");

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSignIn))]
    private bool _isSigningIn;

    /// <summary>What the last sign-in said when it did not complete.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatus))]
    private string _status = string.Empty;

    public bool HasStatus => Status.Length > 0;

    /// <summary>An address to open in the browser (the view hands it to the platform's launcher).</summary>
    public event Action<Uri>? OpenRequested;

    /// <summary>Fetches the current prices; the page shows the built-in ones until they arrive.</summary>
    public Task RefreshPricesAsync() => _pricing.RefreshAsync();

    [RelayCommand]
    private async Task SignInAsync()
    {
        // Clears the last failure and takes a new token before waiting, so a cancel pressed during
        // the wait reaches this attempt.
        Status = string.Empty;
        IsSigningIn = true;
        _signIn = new CancellationTokenSource();
        try
        {
            var outcome = await _auth.SignInAsync(_signIn.Token);
            // Only a Failed outcome writes a message; the service's own message is used first, and
            // a localized default when it has none.
            if (outcome.Kind == SignInOutcomeKind.Failed)
                Status = outcome.Message ?? Loc.Get("License_SignInFailed");
        }
        finally
        {
            IsSigningIn = false;
            // Runs whether the sign-in succeeded, failed or threw. Once the field is null, a later
            // CancelSignIn does nothing, and Refresh redraws even if no auth event fired.
            _signIn.Dispose();
            _signIn = null;
            Refresh();
        }
    }

    [RelayCommand]
    private void CancelSignIn() => _signIn?.Cancel();

    [RelayCommand]
    private Task SignOutAsync() => _auth.SignOutAsync();

    [RelayCommand]
    private void SeePricing() => OpenRequested?.Invoke(new Uri(DallazoUrls.Pricing));

    [RelayCommand]
    private void Manage() => OpenRequested?.Invoke(new Uri(DallazoUrls.AccountBilling));

    [RelayCommand]
    private void Privacy() => OpenRequested?.Invoke(new Uri(DallazoUrls.Privacy));

    [RelayCommand]
    private void RevealLogs() => _launcher.RevealInFileManager(AppPaths.LogRoot);

    /// <summary>
    /// Takes the first plan whose Period matches, picks the cents with the selector (a total or a
    /// per-month amount), and formats them in the book's currency for the current language.
    /// </summary>
    private string Price(string period, Func<PricePlan, int> cents)
    {
        var book = _pricing.Current;
        return book.Plans.FirstOrDefault(p => p.Period == period) is { } plan
            ? PriceFormat.Money(cents(plan), book.Currency, LocalizationManager.CurrentLanguage)
            : string.Empty;
    }

    /// <summary>
    /// An empty property name tells bindings that every property changed, so each computed property
    /// here is read again.
    /// </summary>
    private void Refresh() => OnPropertyChanged(string.Empty);
}
