using NorlaRix.Core.Git;

namespace NorlaRix.Core.Abstractions;

/// <summary>
/// Materializes a non-checked-out branch as a real working tree so the
/// entire stack (symbol index, designs, tasks, flow, relationships) can
/// analyze it without touching the developer's HEAD.
/// </summary>
public interface IBranchMountService
{
    /// <summary>Currently mounted branch, or null when the user is on native HEAD.</summary>
    BranchMount? Current { get; }

    /// <summary>
    /// Mounts the given branch as a working tree. Cancellable.
    /// </summary>
    Task<BranchMount> MountAsync(string repositoryPath, string branch, CancellationToken cancellationToken = default);

    /// <summary>Releases the current mount.</summary>
    void Release();
}
