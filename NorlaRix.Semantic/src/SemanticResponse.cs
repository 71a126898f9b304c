namespace NorlaRix.Semantic;

/// <summary>
/// The raw model text exactly as it arrived, before any parsing — kept so a failing case can still
/// be shown and so "present the raw response" (capability framework spec §4.5) is always possible.
/// </summary>
public sealed record SemanticResponse(
    string? Json,
    SemanticFailure Failure,
    string ProviderId,
    TimeSpan Duration,
    string? Detail = null,
    string? Model = null,
    decimal? CostUsd = null,
    // True when the cost is an estimate from a price table rather than the provider's own report (a
    // Codex ChatGPT-login account bills a subscription, not tokens — OpenAI itself labels that cost field
    // "Estimated cost"). Passed through so the ledger can surface a notional price without ever
    // conflating it with a run the user was actually charged for.
    bool CostIsNotional = false)
{
    /// <summary>
    /// A null or empty Json is not Ok even when Failure is None.
    /// </summary>
    public bool Ok => Json is { Length: > 0 } && Failure == SemanticFailure.None;

    /// <summary>
    /// Json stays null, so Ok is always false; Model and cost are left unset, so a failure records
    /// no cost.
    /// </summary>
    public static SemanticResponse Fail(SemanticFailure failure, string providerId, TimeSpan duration, string? detail = null)
        => new(null, failure, providerId, duration, detail);
}
