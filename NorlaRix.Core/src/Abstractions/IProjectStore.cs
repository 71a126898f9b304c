using NorlaRix.Core.Models;

namespace NorlaRix.Core.Abstractions;

/// <summary>
/// Persistence for the project list — where it lives on disk, nothing more.
/// </summary>
/// <remarks>
/// The old single-project workspace store this sits beside was retired with the
/// multi-project migration: its stored record is no longer a bare path and its one
/// in-repo file location is gone, so the store was removed outright rather than left
/// to re-create that file as a side effect of every open.
/// </remarks>
public interface IProjectStore
{
    /// <summary>
    /// Returns whatever list was last saved.
    /// </summary>
    IReadOnlyList<Project> Load();
    /// <summary>
    /// Persists the whole list at once rather than a single project.
    /// </summary>
    void Save(IReadOnlyList<Project> projects);
}
