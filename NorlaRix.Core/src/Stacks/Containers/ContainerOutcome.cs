using System;
using System.Linq;

namespace NorlaRix.Core.Stacks.Containers;

/// <summary>
/// The predicted <see cref="ContainerSet"/>, a human-readable note (set cause /
/// more-info link), the overrides live on this machine, and optionally the inferred groups.
/// </summary>
/// <param name="Live">The user's overrides on this machine right now.</param>
/// <param name="Note">Set cause or more-info link (null = nothing to say).</param>
public sealed record ContainerOutcome(
    ContainerSet Set,
    ContainerOverrides Live,
    string? Note,
    ContainerOverrides? Inferred = null
)
{
    /// <summary>
    /// True only for a key inside an inferred merge that is not the key the group merges into.
    /// Matching is ordinal, so case matters.
    /// </summary>
    public bool IsInferredMember(string key) => InferredGroups.Merges.Any(m =>
        m.Members.Contains(key, StringComparer.Ordinal)
        && !string.Equals(m.MergedInto, key, StringComparison.Ordinal));

    public ContainerOverrides InferredGroups => Inferred ?? ContainerOverrides.Empty;

    public bool HasOverrides => !Live.IsEmpty;
    /// <summary>
    /// Live overrides alone show the apps level, even for a single-app set.
    /// </summary>
    public bool ShowAppsLevel => Set.IsMultiApp || HasOverrides;

    public static readonly ContainerOutcome Empty = new(ContainerSet.Empty, ContainerOverrides.Empty, null);
}
