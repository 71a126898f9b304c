namespace NorlaRix.Core.Stacks.Containers;

/// <summary>
/// One discovered project collection.
/// </summary>
/// <param name="Key">
/// Stable identity for this container: its sorted evidence roots
/// (<see cref="Container.RepoRootKey"/> for repo-root containers) joined with
/// <c>|</c>, as forward-slash repo-relative paths.
/// </param>
/// <param name="Root">
/// Where the container lives, repo-relative with forward slashes.
/// <see cref="Root"/> is where the collection <i>is</i>; <see cref="Evidence"/>
/// records where its identity <i>came from</i>.
/// </param>
/// <param name="Name">
/// Display name. For workspace containers this is the manifest key (the exact
/// identity a build/test/run command targets); for synthetic containers it is
/// a best-effort project/script name.
/// </param>
/// <param name="Evidence">How strong a signal this is. See <see cref="ContainerEvidence"/>.</param>
/// <param name="Reason">
/// The matched workspace glob, otherwise the defining file.
/// </param>
public sealed record Container(
    string? Key,
    string Root,
    string Name,
    ContainerEvidence Evidence,
    string Reason)
{
    /// <summary>
    /// Key component standing for a repo-root container (one whose root is the
    /// repository root itself).
    /// </summary>
    public const string RepoRootKey = "<repo-root>";

    /// <summary>
    /// Every workspace manifest that links this container. Empty for synthetic
    /// containers.
    /// </summary>
    public IReadOnlyList<string> Manifests { get; init; } = [];

    /// <summary>
    /// Source languages under this container, infra excluded.
    /// </summary>
    public IReadOnlyList<string> Languages { get; init; } = [];

    /// <summary>
    /// Between-probe directories folded into this container.
    /// </summary>
    public IReadOnlyList<string> Folded { get; init; } = [];

    /// <summary>
    /// Files charged to this container.
    /// </summary>
    public int FileCount { get; init; }

    /// <summary>
    /// True for containers found by probing, false for workspace members.
    /// </summary>
    public bool IsSynthetic { get; init; }
}
