using System;
using System.Collections.Generic;
using System.Linq;

namespace NorlaRix.Core.Semantic;

/// <summary>
/// The verdict on stored guidance: how the stored guidance stands against the
/// stored findings, and what — if anything — still wants explaining.
/// </summary>
/// <remarks>
/// <para>
/// <b>Decided in Core, not stored.</b> <see cref="State"/> is derived at the
/// point of read from the stored guidance and the check ids that fired on the
/// current content, so it can never disagree with the findings it describes.
/// </para>
/// </remarks>
/// <param name="State">The shared identity verdict the guidance is measured against.</param>
/// <param name="Stored">
/// The stored explanations, or null when none exist. Reported even when not
/// <see cref="IdentityState.Fresh"/> — stale guidance still carries the model and
/// provider that produced it, which the settings card reports honestly.
/// </param>
/// <param name="Unexplained">
/// The fired check ids with no explanation: either nothing is stored at all, or
/// the stored explanations are for an older set of checks. In the latter case
/// sorted ordinally, so the run picks the same subset of a large review every
/// time instead of a different one on each pass.
/// </param>
public sealed record GuidancePlan(
    IdentityState State,
    AppGuidance? Stored,
    IReadOnlyList<string> Unexplained)
{
    /// <summary>
    /// Whether guidance may be computed **or** recomputed now.
    /// </summary>
    /// <remarks>
    /// Deliberately the same rule <see cref="Review.FindingPlan.CanCompute"/> applies —
    /// guidance is downstream of findings (see <see cref="SemanticStaleness"/>).
    /// </remarks>
    public bool CanCompute => SemanticStaleness.CanCompute(State);

    /// <summary>
    /// Whether there is an answer to show: guidance exists and has notes.
    /// Independent of <see cref="State"/> — <i>whether an answer exists</i> and
    /// <i>whether it is current</i> are separate facts.
    /// </summary>
    public bool HasAnswer => Stored is { HasNotes: true };

    /// <summary>
    /// Derives the verdict from stored guidance and the check ids that fired on
    /// the current content.
    /// </summary>
    /// <param name="stored">The persisted guidance, or null when none exist.</param>
    /// <param name="firedCheckIds">The distinct check ids the current findings carry.</param>
    public static GuidancePlan Evaluate(AppGuidance? stored, IReadOnlyCollection<string> firedCheckIds)
    {
        // Nothing fired, so there is nothing to explain and nothing to measure it
        // against. This is checked first.
        if (firedCheckIds.Count == 0)
            return new GuidancePlan(IdentityState.Insufficient, stored, Array.Empty<string>());

        // No explanation (or an honest zero) → Absent. Distinct from Insufficient:
        // this answers "was a guidance pass run".
        if (stored == null || !stored.HasNotes)
            return new GuidancePlan(IdentityState.Absent, null, firedCheckIds.ToArray());

        // A check that fired with no explanation — either guidance predates the
        // checks that now fire, or a reply was partially parsed — makes the state
        // stale rather than absent.
        var explained = stored.ExplainedChecks;
        // Capture the explained set once: ExplainedChecks builds a new set on every read. Only
        // fired ids missing from it count, so notes for checks that no longer fire never make
        // guidance stale. The ordinal sort keeps the result repeatable, for example fired
        // {"b","a","c"} against explained {"a"} always gives ["b","c"].
        var unexplained = firedCheckIds
            .Where(id => !explained.Contains(id))
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToList();

        // Some fired id has no note, so the state is Stale. The stored guidance is still returned,
        // so HasAnswer stays true and the existing notes can still be shown.
        if (unexplained.Count > 0)
            return new GuidancePlan(IdentityState.Stale, stored, unexplained);

        // Every fired id is explained, so the state is Fresh. Extra notes for checks that did not
        // fire do not change this.
        return new GuidancePlan(IdentityState.Fresh, stored, Array.Empty<string>());
    }
}
