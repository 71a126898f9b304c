/*
 * Keeps the registered projects in memory, loaded once from the store at construction, and saves
 * the whole list back after each change. Every read and write runs under one lock, and reads hand
 * out copies. A change is saved inside the lock, and Changed is raised after the lock is released,
 * only when the list actually changed. Add enforces the feature gate's limit over non-demo
 * projects, while AddDemo registers the sample under a fixed id outside that limit.
 */
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Common;
using NorlaRix.Core.Demo;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Projects;

public sealed class ProjectManager : IProjectManager
{
    private readonly IProjectStore _store;
    private readonly IFeatureGate _gateFeatures;
    /// <summary>
    /// The only in-memory copy of the registry. It is touched only under _gate and is never
    /// reloaded from the store after construction.
    /// </summary>
    private readonly List<Project> _projects;
    private readonly object _gate = new();

    public ProjectManager(IProjectStore store, IFeatureGate features)
    {
        _store = store;
        _gateFeatures = features ?? throw new ArgumentNullException(nameof(features));
        _projects = store.Load().ToList();
    }

    public IReadOnlyList<Project> Projects
    {
        // Returns a snapshot, so callers can enumerate it while other threads add or remove
        // projects.
        get { lock (_gate) return _projects.ToList(); }
    }

    public event EventHandler? Changed;

    public Project? Get(Guid id)
    {
        lock (_gate) return _projects.FirstOrDefault(p => p.Id == id);
    }

    public Project Add(string repositoryPath, string? name = null, string? language = null, string? framework = null, string? pinnedBranch = null)
    {
        var normalized = PathPolicy.Normalize(repositoryPath);

        bool changed = false;
        Project result;
        lock (_gate)
        {
            // Re-selecting the same folder is idempotent and never counts against the limit.
            var existing = _projects.FirstOrDefault(p => PathPolicy.Normalize(p.Path) == normalized);
            // Both sides go through PathPolicy.Normalize, so two spellings it maps to the same
            // string resolve to the existing project.
            if (existing is not null)
            {
                result = existing;
            }
            else
            {
                // The gate receives only the count of non-demo projects. For example, one real
                // project plus the sample passes 1.
                if (!_gateFeatures.CanAddProject(_projects.Count(p => !p.IsDemo)))
                    throw new ProjectLimitReachedException(_gateFeatures.MaxProjects.GetValueOrDefault());

                var created = Project.NewFor(repositoryPath);
                // A blank name keeps the name NewFor derived. A blank pinned branch becomes null.
                // Language and framework are stored as given, including null.
                result = created with
                {
                    Name = string.IsNullOrWhiteSpace(name) ? created.Name : name.Trim(),
                    Language = language,
                    Framework = framework,
                    PinnedBranch = string.IsNullOrWhiteSpace(pinnedBranch) ? null : pinnedBranch.Trim(),
                };
                _projects.Add(result);
                Persist();
                changed = true;
            }
        }

        // The event is raised outside the lock, so handlers run without blocking other threads
        // that use the manager.
        if (changed) RaiseChanged();
        return result;
    }

    /// <summary>
    /// Registers the sample project at a location on disk. The record has a fixed id and flag, so
    /// registering it repeatedly is idempotent, and it never counts against the plan limit.
    /// </summary>
    public Project AddDemo(string repositoryPath, string name)
    {
        var normalized = PathPolicy.Normalize(repositoryPath);

        bool changed = false;
        Project result;
        lock (_gate)
        {
            // A registry that predates the demo flag holds the sample as an ordinary project at the
            // same path. Adopt that record rather than registering a second copy of the same folder.
            var existing = _projects.FirstOrDefault(p =>
                p.Id == DemoProject.Id || PathPolicy.Normalize(p.Path) == normalized);

            if (existing is not null)
            {
                // Only an exact match on path, id and flag returns early, with no save and no
                // event. The path check is not normalized, so a differently spelled path rewrites
                // the record.
                if (existing.IsDemo && existing.Id == DemoProject.Id && existing.Path == repositoryPath)
                {
                    return existing;
                }

                // An adopted record keeps its own name and stats. The name argument is used only
                // for a new record.
                result = existing with { Id = DemoProject.Id, Path = repositoryPath, IsDemo = true };
                // Replaces the record at its original position, keeping list order.
                _projects[_projects.IndexOf(existing)] = result;
                Persist();
                changed = true;
            }
            else
            {
                result = new Project
                {
                    Id = DemoProject.Id,
                    Name = name,
                    Path = repositoryPath,
                    CreatedAt = DateTimeOffset.UtcNow,
                    IsDemo = true,
                };
                _projects.Add(result);
                Persist();
                changed = true;
            }
        }

        if (changed) RaiseChanged();
        return result;
    }

    public void Remove(Guid id)
    {
        // Removing an unknown id changes nothing, so nothing is saved and no event fires.
        MutateAndNotify(list => list.RemoveAll(p => p.Id == id) > 0);
    }

    public void MarkOpened(Guid id) => Mutate(id, p => p with { LastOpenedAt = DateTimeOffset.UtcNow });

    public void UpdateStats(Guid id, IndexSummary summary) =>
        Mutate(id, p => p with
        {
            FileCount = summary.Files,
            SymbolCount = summary.Symbols,
            ReferenceCount = summary.References,
            LastIndexedAt = DateTimeOffset.UtcNow,
        });

    private void Mutate(Guid id, Func<Project, Project> update)
    {
        MutateAndNotify(list =>
        {
            int index = list.FindIndex(p => p.Id == id);
            // An unknown id is ignored, so MarkOpened and UpdateStats neither save nor notify.
            if (index < 0) return false;
            list[index] = update(list[index]);
            return true;
        });
    }

    /// <summary>Runs a mutation under the lock, persists it, and raises <see cref="Changed"/> once.</summary>
    private void MutateAndNotify(Func<List<Project>, bool> mutate)
    {
        bool changed;
        lock (_gate)
        {
            changed = mutate(_projects);
            if (changed) Persist();
        }
        if (changed) RaiseChanged();
    }

    /// <summary>
    /// Saves a copy of the full list. It is called only while _gate is held.
    /// </summary>
    private void Persist() => _store.Save(_projects.ToList());
    private void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);
}
