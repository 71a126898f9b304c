namespace NorlaRix.Core.Licensing;

/// <summary>
/// One row of the price catalog — a billing period, its total, the derived
/// per-month price, and the per-period Checkout URL.
/// </summary>
public sealed record PricePlan(
    string Period,
    int TotalCents,
    int PerMonthCents,
    int BillingMonths,
    int? SavingsPercent,
    bool IsOneTime,
    bool IsBuyable,
    string CheckoutUrl)
{
    /// <summary>
    /// Const strings are compiled into any assembly that uses them, so changing one requires
    /// rebuilding those callers.
    /// </summary>
    public const string Monthly = "monthly";
    public const string Annual = "annual";
    public const string Perpetual = "perpetual";
}
