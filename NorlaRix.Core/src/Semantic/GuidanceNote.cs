using System;
using System.Collections.Generic;
using System.Linq;

namespace NorlaRix.Core.Semantic;

/// <summary>
/// One finding's worth of explanation — the meaning of a single stored
/// <see cref="Review.Finding"/>, addressed by that finding's own check id.
/// </summary>
/// <remarks>
/// Keyed by check id rather than by finding, because the model is handed the
/// fired ids and a short summary — not finding records, not paths, not excerpts
/// — and must come back with ids it was given. A note cannot refer to a finding
/// by anything the caller did not send.
/// </remarks>
public sealed record GuidanceNote(string CheckId, string Explanation);

/// <summary>
/// What has been inferred about an application: one short explanation per
/// finding the engine knows how to explain, plus what the application is.
/// </summary>
/// <remarks>
/// <para>
/// Guidance is an aid over the stored findings. Whether it still covers them is
/// decided by <see cref="GuidancePlan"/> at the point of read, so that verdict is
/// never stored alongside it.
/// </para>
/// <para>
/// Immutable: a new snapshot replaces the old one wholesale, so a half-updated
/// state is structurally absent.
/// </para>
/// </remarks>
public sealed record AppGuidance
{
    /// <summary>The most notes one reply may produce.</summary>
    public const int MaxNotes = 24;

    /// <summary>The longest explanation one note may carry.</summary>
    public const int MaxExplanationLength = 320;

    /// <summary>A note for every check id the model was able to explain.</summary>
    public IReadOnlyList<GuidanceNote> Notes { get; init; } = Array.Empty<GuidanceNote>();

    /// <summary>
    /// The check ids in application order. Present because
    /// <see cref="Dictionary{TKey, TValue}"/> sheds insertion order, and a walk
    /// that depends on dictionary internals is a walk whose order is accidental.
    /// </summary>
    public IReadOnlyList<string> Order { get; init; } = Array.Empty<string>();

    /// <summary>The provider's model id at the time of the run.</summary>
    public string Model { get; init; } = string.Empty;

    /// <summary>
    /// The provider's id at the time of the run, kept beside Model so guidance that is no longer
    /// fresh can still report which provider and model produced it. Defaults to an empty string,
    /// and nothing in this record checks or fills it.
    /// </summary>
    public string ProviderId { get; init; } = string.Empty;

    /// <summary>The engine version the guidance was produced with.</summary>
    public int EngineVersion { get; init; }

    /// <summary>When the run finished.</summary>
    public DateTimeOffset ComputedUtc { get; init; }

    /// <summary>
    /// Whether there is anything to show.
    /// </summary>
    public bool HasNotes => Notes.Count > 0;

    /// <summary>The explanation for one check id, or null when that check was not explained.</summary>
    public string? For(string checkId) =>
        Notes.FirstOrDefault(n => string.Equals(n.CheckId, checkId, StringComparison.Ordinal))?.Explanation;

    /// <summary>The check ids that are explained, for set comparison against the fired ids.</summary>
    public IReadOnlyCollection<string> ExplainedChecks =>
        Notes.Select(n => n.CheckId).ToHashSet(StringComparer.Ordinal);
}
