using NorlaRix.Core.Models;

namespace NorlaRix.Core.Abstractions;

/// <summary>
/// Holds the list of projects; Changed fires after any add, remove, open or stats update.
/// </summary>
public interface IProjectManager
{
    IReadOnlyList<Project> Projects { get; }
    event EventHandler? Changed;

    /// <summary>
    /// Null when no project carries that id.
    /// </summary>
    Project? Get(Guid id);

    /// <summary>
    /// Mount <paramref name="repositoryPath"/> as a project.
    ///
    /// Creates one, or — when that repository is already held — switches back to the
    /// existing one rather than adding a duplicate, so both actions mount it. <paramref name="name"/>
    /// replaces an existing project's name only when given;
    /// the other defaults apply to a fresh mount only.
    /// </summary>
    Project Add(string repositoryPath, string? name = null, string? language = null,
        string? framework = null, string? pinnedBranch = null);
    /// <summary>
    /// Mount a demo project confined to its curated subset.
    ///
    /// Kept apart from <see cref="Add"/> on purpose: that call also <i>switches back</i>
    /// to an existing project holding the same repository, so routing a demo through it
    /// would hand the subset to whatever full project already held that repository.
    /// </summary>
    Project AddDemo(string repositoryPath, string name);
    /// <summary>
    /// Remove, MarkOpened and UpdateStats all address a project by its id.
    /// </summary>
    void Remove(Guid id);
    void MarkOpened(Guid id);
    void UpdateStats(Guid id, IndexSummary summary);
}
