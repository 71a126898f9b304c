using NorlaRix.Core.Abstractions;
using Microsoft.Extensions.Logging;

namespace NorlaRix.Core.Stacks.Containers;

public sealed class ContainerOverrideService
{
    private readonly IContainerOverrideStore _store;
    private readonly ILogger<ContainerOverrideService> _log;
    /// <summary>
    /// One gate serializes every load-modify-save so concurrent edits to the same store cannot
    /// overwrite each other; Merge, Separate and Reset call Resolve while holding it, which works
    /// because C# locks are re-entrant.
    /// </summary>
    private readonly object _gate = new();

    public ContainerOverrideService(IContainerOverrideStore store, ILogger<ContainerOverrideService> log)
    {
        _store = store;
        _log = log;
    }

    public ContainerOutcome Resolve(string repositoryPath, ContainerSet detected, ISymbolStore? index = null)
    {
        lock (_gate)
        {
            try
            {
                var stored = _store.Load(repositoryPath);
                // Source-import container folds are overlaid onto the detected projects BEFORE we
                // (a) publish the baseline — so the UI samples the canonical Level map — and (b)
                // apply overrides on top of it (the sweep itself runs against the raw detected set,
                // so a member an inferred fold absorbs still counts as detected). An inferred fold
                // is then a normal pin the user can see (demote) and reset; manual merge/separate
                // intent still wins (read first in the reconciler).
                var (effective, inferred) = WithInferredFolds(detected, index, stored.Separated);
                // With nothing stored there is nothing to reconcile, so the store is not written.
                if (stored.IsEmpty)
                    return new ContainerOutcome(effective, ContainerOverrides.Empty, null, inferred);

                var result = ContainerOverrideReconciler.Reconcile(stored, detected, repositoryPath);
                if (result.ChangedAnything)
                {
                    // Saved only on change, so an unchanged Resolve never rewrites the store.
                    _store.Save(repositoryPath, result.Applied);
                    _log.LogInformation("Container overrides reconciled for {Repo}: {Note}", repositoryPath, result.Note());
                }

                return new ContainerOutcome(
                    ContainerOverrideReconciler.Apply(effective, result.Applied),
                    result.Applied,
                    result.Note(),
                    inferred);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Container overrides could not be reconciled for {Repo}", repositoryPath);
                // Falls back to the raw detected set with no overrides and no inferred folds, so
                // the display never depends on a failed store or reconcile.
                return new ContainerOutcome(detected, ContainerOverrides.Empty, null, null);
            }
        }
    }

    /// <summary>
    /// Overlays inferred source-import container folds onto <paramref name="detected"/>. Inferred
    /// merges go in first, then explicit merges re-apply on top (so demotes still win), then
    /// separate: the final word — a separated container is surfaced at its own level even if an
    /// inferred fold was the only reason it wasn't.
    /// </summary>
    private (ContainerSet Effective, ContainerOverrides Inferred) WithInferredFolds(
        ContainerSet detected, ISymbolStore? index, IReadOnlyCollection<string> separated)
    {
        if (index is null)
            return (detected, ContainerOverrides.Empty);
        try
        {
            var folds = ImportFold.Infer(detected, index, separated);
            return folds.IsEmpty
                ? (detected, ContainerOverrides.Empty)
                : (ContainerOverrideReconciler.Apply(detected, folds), folds);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Source-import container folds could not be inferred");
            // A failed inference drops only the inferred folds; stored overrides are still
            // reconciled against the detected set.
            return (detected, ContainerOverrides.Empty);
        }
    }

    public ContainerOutcome Merge(string repositoryPath, ContainerSet detected, string into,
        IReadOnlyList<string> members, ISymbolStore? index = null)
    {
        lock (_gate)
        {
            try
            {
                // Into counts as a member, so into "A" with members ["A"] leaves one name and
                // nothing is saved.
                var all = members.Append(into).Distinct(StringComparer.Ordinal).OrderBy(m => m, StringComparer.Ordinal).ToList();
                if (all.Count < 2)
                    return Resolve(repositoryPath, detected, index);

                var current = _store.Load(repositoryPath);
                // Existing merges sharing any name are folded into the new one so each name lives
                // in at most one merge. Example: stored {A,B} into A, merge C into B, gives one
                // merge {A,B,C} into B.
                var overlapping = current.Merges
                    .Where(m => m.Members.Any(x => all.Contains(x, StringComparer.Ordinal)))
                    .ToList();
                var unionMembers = all.Concat(overlapping.SelectMany(m => m.Members))
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(m => m, StringComparer.Ordinal)
                    .ToList();

                // The store's root is rewritten to repositoryPath on every merge.
                var updated = current with
                {
                    RepositoryRoot = repositoryPath,
                    Merges = current.Merges.Except(overlapping)
                        .Append(new ContainerMerge(into, unionMembers))
                        .ToList()
                };
                _store.Save(repositoryPath, updated);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Container merge could not be saved for {Repo}", repositoryPath);
            }

            // Runs even when saving failed, so the caller always gets the view the store currently
            // holds.
            return Resolve(repositoryPath, detected, index);
        }
    }

    public ContainerOutcome Separate(string repositoryPath, ContainerSet detected, string root, ISymbolStore? index = null)
    {
        lock (_gate)
        {
            try
            {
                var current = _store.Load(repositoryPath);
                // If root sat in a merge, dropping it from that merge is enough; it is pinned in
                // Separated only when it was never merged, and never added twice.
                var wasMerged = current.Merges.Any(m => m.Members.Contains(root, StringComparer.Ordinal));
                // Pin the container: the cascade would otherwise pull a separated leaf container
                // back under its parent the moment one of its projects shifts. Explicit separate
                // intent always wins, even over an inferred source-import fold.
                var updated = current with
                {
                    Merges = current.Merges
                        .Select(m => m with { Members = m.Members.Where(x => x != root).ToList() })
                        .Where(m => m.Members.Count >= 2)
                        .Select(m => m.Members.Contains(m.MergedInto, StringComparer.Ordinal)
                            ? m
                            : m with { MergedInto = m.Members.OrderBy(x => x, StringComparer.Ordinal).First() })
                        .ToList(),
                    Separated = !wasMerged && !current.Separated.Contains(root, StringComparer.Ordinal)
                        ? current.Separated.Append(root).OrderBy(x => x, StringComparer.Ordinal).ToList()
                        : current.Separated
                };
                _store.Save(repositoryPath, updated);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Container separate could not be saved for {Repo}", repositoryPath);
            }

            return Resolve(repositoryPath, detected, index);
        }
    }

    public ContainerOutcome Reset(string repositoryPath, ContainerSet detected, ISymbolStore? index = null)
    {
        lock (_gate)
        {
            // A failed clear is logged and the old overrides are still resolved and returned.
            try { _store.Clear(repositoryPath); }
            catch (Exception ex) { _log.LogWarning(ex, "Container overrides could not be cleared for {Repo}", repositoryPath); }
            return Resolve(repositoryPath, detected, index);
        }
    }
}
