namespace NorlaRix.Core.Semantic;

/// <summary>
/// The single decision for the state of the stored answer to the domain question.
///
/// It answers, from the folded vocabulary and the stored identity, what the state is:
/// <list type="bullet">
/// <item><description>A curated answer is never overwritten (<c>Edited</c>), and never flagged
/// either.</description></item>
/// <item><description>A stored answer whose vocabulary kept enough of its terms is
/// <see cref="IdentityState.Fresh"/>; otherwise it is <see cref="IdentityState.Drifted"/>.</description></item>
/// <item><description>An app with too little signal is <c>Insufficient</c>.</description></item>
/// </list>
/// </summary>
public static class AppIdentityPlan
{
    /// <summary>The vocabulary changed enough that the old sentence may no longer describe the app.</summary>
    public const double RetentionFloor = SemanticStaleness.RetentionFloor;

    /// <summary>
    /// Which answer to provide this cycle, over the folded vocabulary and the stored sentence.
    /// <paramref name="currentEngineVersion"/> is passed through to the plan.
    /// </summary>
    public static IdentityPlan Evaluate(AppIdentity stored, DomainVocabulary vocabulary, int currentEngineVersion = 0)
    {
        // The fingerprint is computed once and used for both grading and the plan, so the plan
        // records the value the verdict was judged against.
        var now = SemanticFingerprint.Of(vocabulary);
        var verdict = SemanticStaleness.Grade(stored, vocabulary, now);

        // The plan always carries the current fingerprint, never the stored one. The stored answer
        // is dropped only when the verdict marks it moot.
        return new IdentityPlan(verdict.State, verdict.StoredIsMoot ? null : stored, now,
            verdict.Retention, currentEngineVersion);
    }
}
