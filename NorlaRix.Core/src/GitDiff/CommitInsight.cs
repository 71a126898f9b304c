using NorlaRix.Core.Models;

namespace NorlaRix.Core.GitDiff;

/// <summary>What a commit did to the architecture, as opposed to the diff's lines.</summary>
public sealed record CommitInsight
{
    /// <summary>
    /// Shared default instance with every list empty and every count zero. Init-only properties
    /// keep it from being changed, and `with` produces a copy.
    /// </summary>
    public static readonly CommitInsight Empty = new();

    /// <summary>Functions it added/modified/removed, grouped by the grammar role each played.</summary>
    public IReadOnlyList<RoleTouch> Roles { get; init; } = [];

    /// <summary>Changed files with no resolved role.</summary>
    public int UncategorisedFiles { get; init; }

    /// <summary>Labelled definitions the commit added/removed/rewired.</summary>
    public IReadOnlyList<BoundaryTouch> Boundaries { get; init; } = [];

    /// <summary>Changed files that are widely depended on — a change here has a large blast radius.</summary>
    public IReadOnlyList<HubTouch> Hubs { get; init; } = [];

    public int TestFilesChanged { get; init; }

    public int ProductionFilesChanged { get; init; }

    /// <summary>
    /// UncategorisedFiles is not checked here, so a commit touching only uncategorised files still
    /// reports as empty.
    /// </summary>
    public bool IsEmpty => Roles.Count == 0 && Boundaries.Count == 0
                        && Hubs.Count == 0 && TestFilesChanged == 0 && ProductionFilesChanged == 0;
}

public sealed record RoleTouch(SymbolRole Role, int Count);

public sealed record BoundaryTouch(string Kind, string Name, int ConnectionsAdded, int ConnectionsRemoved);

public sealed record HubTouch(string Name, string RelativePath, int Dependents);
