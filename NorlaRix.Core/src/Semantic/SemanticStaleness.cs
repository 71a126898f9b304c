namespace NorlaRix.Core.Semantic;

/// <summary>
/// Grades a stored answer against the app as it is NOW (spec:docs/semantic-domain-identity.md §7,
/// §9, §10).
///
/// There are two controls and they mean different things, which is why this is not one
/// percentage:
/// <list type="bullet">
/// <item><description>The fingerprint answers <b>"is this what we saw?"</b> — exact, binding, and
/// therefore over-sensitive by design.</description></item>
/// <item><description>The retention score answers <b>"how much of the old vocabulary survives?"</b>
/// — and only once the coarse shape still matches.</description></item>
/// </list>
/// </summary>
public static class SemanticStaleness
{
    /// <summary>Below this, the sentence may no longer describe the app.</summary>
    public const double RetentionFloor = 0.5;

    /// <summary>Whether an answer should be computed for a stored answer in <paramref name="state"/>.</summary>
    public static bool CanCompute(IdentityState state)
    {
        // Only a missing or stale answer is recomputed. Every other state, including Drifted and
        // Unknown, is left alone, so a Drifted answer is reported but not replaced.
        return state == IdentityState.Absent || state == IdentityState.Stale;
    }

    /// <summary>Grades <paramref name="stored"/> against the folded <paramref name="vocabulary"/>.</summary>
    public static SemanticVerdict Grade(ISemanticAnswer? stored, DomainVocabulary vocabulary, string now)
    {
        // A human-edited answer is final: the machine must never overwrite it, and (by the same
        // route) never flag it either.
        if (stored != null && stored.IsUserEdited && stored.HasAnswer)
            return new SemanticVerdict(IdentityState.Edited, Retention: 1.0);

        // No stored answer: nothing to judge, so the data alone decides whether there is
        // anything to name.
        if (stored == null || !stored.HasAnswer)
            return new SemanticVerdict(vocabulary.HasEnoughSignal ? IdentityState.Absent : IdentityState.Insufficient, Retention: 1.0);

        // An empty fingerprint on either side gives Unknown rather than Stale, so the answer is
        // neither recomputed nor scored.
        if (now.Length == 0 || stored.Fingerprint.Length == 0)
            return new SemanticVerdict(IdentityState.Unknown, Retention: 1.0);

        // Ordinal: the fingerprint is compared exactly.
        if (string.Equals(now, stored.Fingerprint, System.StringComparison.Ordinal))
            return new SemanticVerdict(IdentityState.Fresh, Retention: 1.0);

        var storedCoarse = SemanticFingerprint.Coarse(stored.Vocabulary);
        if (storedCoarse.Length == 0)
            // An answer recorded without a coarse shape cannot be compared.
            return new SemanticVerdict(IdentityState.Stale, Retention: 1.0);

        // A changed coarse shape makes the answer Stale outright. Retention is scored only when
        // the shapes match.
        if (!string.Equals(SemanticFingerprint.Coarse(vocabulary), storedCoarse, System.StringComparison.Ordinal))
            return new SemanticVerdict(IdentityState.Stale, Retention: 1.0);

        // Retention equal to the floor counts as Fresh. If 2 of 4 stored terms survive, the
        // score is 0.5, while 1 of 4 gives 0.25 and Drifted.
        var retention = Retention(stored.Vocabulary, vocabulary);
        return new SemanticVerdict(
            retention < RetentionFloor ? IdentityState.Drifted : IdentityState.Fresh,
            retention);
    }

    /// <summary>
    /// The share of the stored vocabulary's terms that still exist — algorithm
    /// spec:docs/semantic-domain-identity.md §9.
    ///
    /// <para>The denominator is the count at the STORED version, not the larger union, so an app
    /// that grows does not raise the score of terms that are gone.</para>
    ///
    /// <para>With no terms in the stored vocabulary, the ratio is 1.0.</para>
    /// </summary>
    private static double Retention(DomainVocabulary stored, DomainVocabulary now)
    {
        var storedNouns = Nouns(stored);
        if (storedNouns.Count == 0)
            return 1.0;

        // Recall: score = |stored ∩ now| / |stored|. An app that gains terms is not scored lower.
        var nowNouns = Nouns(now);

        // Both sides are sets, so a repeated term counts once and the ratio never exceeds 1.0.
        var survived = System.Linq.Enumerable.Count(storedNouns, nowNouns.Contains);
        return (double)survived / storedNouns.Count;
    }

    /// <summary>
    /// The noun set of a vocabulary — union of the five target spaces (docs/semantic-domain-identity.md §8.1).
    /// Each term is tagged with its space, so the spaces never collide and can share one set.
    /// </summary>
    private static System.Collections.Generic.HashSet<string> Nouns(DomainVocabulary v)
    {
        // Comparison is ordinal, so a term whose case changes, such as "order" to "Order", counts
        // as gone.
        var set = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        // An entity and a page both named Order become "ent:Order" and "page:Order", two distinct
        // terms.
        Add(set, "ent", v.Entities);
        Add(set, "route", v.Routes);
        Add(set, "calls", v.ConsumedRoutes);
        Add(set, "page", v.Pages);
        Add(set, "screen", v.Screens);
        return set;
    }

    internal static void Add(System.Collections.Generic.HashSet<string> into, string tag, System.Collections.Generic.IReadOnlyList<string> values)
    {
        foreach (var v in values)
            into.Add(tag + ":" + v);
    }
}
