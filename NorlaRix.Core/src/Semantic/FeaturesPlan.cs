namespace NorlaRix.Core.Semantic;

/// <summary>
/// The judged, shape-independent read of a feature set: the SAME
/// <see cref="IdentityState"/> gradation — and the same
/// <see cref="SemanticVerdict"/> underneath — the vocabulary uses, so there
/// is ONE notion of "how valid this semantic record is" in the product, not
/// one per consumer. Mirrors <see cref="DomainPlan"/> member for member; the
/// two diverge only in the payload <see cref="Definitions"/> flattens.
/// </summary>
public sealed record FeaturesPlan(
    IdentityState State,
    AppFeatures? Stored,
    string Fingerprint,
    double Retention = 1.0,
    int CurrentEngineVersion = 0)
{

    /// <summary>The stored feature list, empty when there is none.</summary>
    public IReadOnlyList<FeatureDefinition> Definitions =>
        Stored is { HasFeatures: true } fs ? fs.Definitions : [];

    /// <summary>
    /// The decision is delegated so both semantic plans agree on when recomputing is allowed.
    /// </summary>
    public bool CanCompute => SemanticStaleness.CanCompute(State);
    public bool IsStale => State == IdentityState.Stale;
    public bool HasDrifted => State == IdentityState.Drifted;

    /// <summary>
    /// E.g. current 5, stored 3 → true. A stored 0 (user-attached) or a current 0 (version unknown)
    /// → false.
    /// </summary>
    public bool EngineIsOutdated =>
        CurrentEngineVersion > 0 && Stored is { EngineVersion: > 0 } fs
        && fs.EngineVersion < CurrentEngineVersion;

    /// <summary>
    /// Grade stored features against the project now. The key matches
    /// exactly → <see cref="IdentityState.Fresh"/>; the vocabulary changed
    /// → "Stale — moved on since", with the fraction/decay for the badge;
    /// no features → "Missing, here's how they check". Identical
    /// discipline and order to <see cref="DomainPlan.Evaluate"/>.
    /// </summary>
    public static FeaturesPlan Evaluate(
        AppFeatures? stored,
        DomainVocabulary vocabulary,
        int currentEngineVersion = 0)
    {
        // The fingerprint is taken from the vocabulary as it is now and kept on the plan even when
        // the stored set is dropped.
        var fingerprint = SemanticFingerprint.Of(vocabulary);
        var verdict = SemanticStaleness.Grade(stored, vocabulary, fingerprint);
        // A moot stored set is dropped, so Definitions comes back empty and the UI keeps its
        // placeholder.
        return new FeaturesPlan(
            verdict.State,
            verdict.StoredIsMoot ? null : stored,
            fingerprint,
            verdict.Retention,
            currentEngineVersion);
    }
}
