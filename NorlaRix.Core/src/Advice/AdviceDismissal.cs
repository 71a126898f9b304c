namespace NorlaRix.Core.Advice;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// One kind of advice this codebase has decided to live with, and how wide its silence reaches.
///
/// A dismissal records the <em>judgement</em>, never the <em>measurement</em>: nothing ever
/// overwrites a number, and an advice kind this build does not know is not a failure to read —
/// <see cref="AdviceDismissals.Silences"/> looks dismissals up by id and a kind it has not heard
/// of simply silences nothing.
///
/// Evidence is either absent — the advice is dismissed for the whole codebase, every place it
/// appears — or one place, as the analyzer worded it. That second word is what a user
/// reads on the line in question, so it is the only one a person could name back.
/// </summary>
public sealed record AdviceDismissal(string CheckId, string? Evidence = null)
{
    /// <summary>A dismissal with an <see cref="Evidence"/> silences one place; without one, every place.</summary>
    public bool IsWholeCheck => string.IsNullOrEmpty(Evidence);

    /// <summary>
    /// Whether this dismissal silences the advice KIND <paramref name="checkId"/> at
    /// <paramref name="evidence"/>. Case-sensitive on the rule name — a misspelled id is a
    /// different id, and one that matches nothing is a dismissal that took effect on nothing.
    /// </summary>
    public bool Silences(string checkId, string? evidence) =>
        string.Equals(CheckId, checkId, StringComparison.Ordinal) &&
        (IsWholeCheck || string.Equals(Evidence, evidence, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// The set of advice this codebase has been told to stop saying, in the order the user said it.
///
/// This is a WITHIN-codebase mute, deliberately separate from the global off switch:
/// dismissing that a file is central to this project's identity says something true about
/// <em>this</em> codebase and must do nothing to any other.
/// </summary>
public sealed record AdviceDismissals
{
    /// <summary>Bumped when the stored meaning changes.</summary>
    public const int CurrentVersion = 1;

    /// <summary>
    /// The repository these dismissals were recorded for. It is only stored here; nothing in this
    /// record compares it or filters by it.
    /// </summary>
    public string RepositoryRoot { get; init; } = string.Empty;

    /// <summary>
    /// Set to this build's CurrentVersion unless an initializer supplies another value, so a set
    /// created in code always carries the current meaning.
    /// </summary>
    public int Version { get; init; } = CurrentVersion;

    /// <summary>
    /// Kept in the order given. With and Without match entries by record equality, which compares
    /// CheckId and Evidence exactly, while Silences ignores case on Evidence, so two entries
    /// differing only in Evidence case can both be held.
    /// </summary>
    public IReadOnlyList<AdviceDismissal> Items { get; init; } = [];

    /// <summary>No dismissals is the common state of a store that was never asked.</summary>
    public static AdviceDismissals Empty { get; } = new();

    /// <summary>True when no dismissal is held.</summary>
    public bool IsEmpty => Items.Count == 0;

    /// <summary>
    /// Whether any held dismissal silences the advice kind <paramref name="checkId"/>, and at
    /// <paramref name="evidence"/> when the caller offers one. No evidence is the common
    /// call shape — an analyzer asking whether the advice applies at all.
    /// </summary>
    public bool Silences(string checkId, string? evidence = null) =>
        Items.Any(d => d.Silences(checkId, evidence));

    /// <summary>
    /// The same set with one more dismissal on the end — idempotent, because dismissing twice
    /// must not silence twice. Order is preserved: the user's first word stays first.
    /// </summary>
    public AdviceDismissals With(AdviceDismissal dismissal) =>
        Items.Any(d => d == dismissal)
            ? this
            : this with { Items = [.. Items, dismissal] };

    /// <summary>The same set minus <paramref name="dismissal"/> — undismissing is first class.</summary>
    public AdviceDismissals Without(AdviceDismissal dismissal) =>
        this with { Items = Items.Where(d => d != dismissal).ToList() };

    /// <summary>
    /// Drops any dismissal whose kind this build no longer has, and returns the same set when there is
    /// nothing to drop: a stored kind from an older catalog must be FORGOTTEN, never reported as an error —
    /// a stale blob that failed the read or the store would be a stale blob that disables the
    /// whole feature on the next launch, which is worse than the silence it replaced.
    /// </summary>
    public AdviceDismissals Reconcile()
    {
        // Where only removes entries and keeps the rest in their original order, so the user's
        // order survives reconciliation.
        List<AdviceDismissal> kept = Items.Where(d => AdviceCatalog.IsKnown(d.CheckId)).ToList();
        // Equal counts can only mean nothing was dropped, and then the same instance comes back
        // rather than a copy.
        return kept.Count == Items.Count ? this : this with { Items = kept };
    }
}
