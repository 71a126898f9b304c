using System;
using System.Collections.Generic;

namespace NorlaRix.Core.Stacks.Containers;

/// <summary>The user's container overrides for one repository: merged groups and separated keys.</summary>
public sealed record ContainerOverrides
{
    /// <summary>Root of the repository these overrides belong to.</summary>
    public string RepositoryRoot { get; init; } = string.Empty;

    /// <summary>Schema version (1).</summary>
    public int Version { get; init; } = 1;

    public IReadOnlyList<ContainerMerge> Merges { get; init; } = Array.Empty<ContainerMerge>();

    public IReadOnlyList<string> Separated { get; init; } = Array.Empty<string>();

    public static ContainerOverrides Empty => new();

    /// <summary>
    /// Counts only merges and separated keys, so overrides that carry a root or version but no
    /// groups are still empty.
    /// </summary>
    public bool IsEmpty => Merges.Count == 0 && Separated.Count == 0;
}
