using System.Linq;

namespace NorlaRix.Core.Licensing;

/// <summary>
/// The price book delivered with the token response: the currency, the
/// advertised break-even span, the pricing page and the priced plans.
/// </summary>
/// <param name="Currency">ISO 4217; the priced plans all share it.</param>
/// <param name="BreakEvenYears">The break-even span in years, or null when it is not given.</param>
/// <param name="PricingUrl">The public pricing page.</param>
/// <param name="Plans">The priced plans, one per period.</param>
/// <param name="Edition">The Limited Edition split, or null when there is none.</param>
public sealed record PriceBook(
    string Currency,
    double? BreakEvenYears,
    string PricingUrl,
    System.Collections.Generic.IReadOnlyList<PricePlan> Plans,
    LimitedEdition? Edition = null)
{
    /// <summary>The plan for a period name, or <c>null</c> if absent.</summary>
    public PricePlan? Find(string period) =>
        Plans.FirstOrDefault(p => string.Equals(p.Period, period, System.StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Result of a management-key refresh. On <see cref="RefreshOutcome.Success"/>
/// the fresh <see cref="Tokens"/> are returned; on
/// <see cref="RefreshOutcome.Rejected"/> the <see cref="Error"/> is set.
/// </summary>
internal sealed record RefreshResult(
    RefreshOutcome Outcome,
    TokenExchangeResponse? Tokens = null,
    string? Error = null)
{
    /// <summary>
    /// One shared instance with neither Tokens nor Error. Record equality compares values, so a
    /// separately built Unreachable result still equals it.
    /// </summary>
    public static readonly RefreshResult Unreachable = new(RefreshOutcome.Unreachable);

    /// <summary>
    /// Error stays null on success.
    /// </summary>
    public static RefreshResult OfSuccess(TokenExchangeResponse tokens) =>
        new(RefreshOutcome.Success, Tokens: tokens);

    /// <summary>
    /// The error text may be null, so a Rejected result can still carry no Error; Tokens stays
    /// null.
    /// </summary>
    public static RefreshResult OfRejected(string? error) =>
        new(RefreshOutcome.Rejected, Error: error);
}
