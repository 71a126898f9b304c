namespace NorlaRix.Core.Stacks.Containers;

/// <summary>
/// Where the user's container corrections live, per repository.
///
/// Its own file rather than rows in the symbol store: the store is rebuilt on demand — it is
/// regenerated wholesale whenever the graph layout changes — and a decision that disappears
/// on a routine upgrade is a decision that was never stored. Kept beside the symbol store
/// with the same key, so deleting one for a cold start deletes both and they cannot disagree
/// about which repository they belong to.
/// </summary>
public interface IContainerOverrideStore
{
    /// <summary>
    /// Clear removes the overrides file for that repository, for a cold start.
    /// </summary>
    ContainerOverrides Load(string repositoryPath);
    void Save(string repositoryPath, ContainerOverrides overrides);
    void Clear(string repositoryPath);
}
