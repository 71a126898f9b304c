/*
 * Limits which non-demo project may be used while the feature gate reports a project cap. One
 * stored choice is active, every other non-demo project reads as locked, and the demo project
 * stays open. Reads and the stored-choice write share one lock, and changes from the gate or the
 * project list are re-raised as Changed.
 */
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Demo;
using NorlaRix.Core.Models;
using NorlaRix.Core.Settings;

namespace NorlaRix.Core.Licensing;

public sealed class ProjectAccess : IProjectAccess, IDisposable
{
    private readonly IFeatureGate _gate;
    private readonly IProjectManager _projects;
    private readonly ISettingsStore _settings;
    /// <summary>
    /// Serializes settings reads with the check-then-save step in UseProject.
    /// </summary>
    private readonly object _lock = new();
    private bool _disposed;

    public ProjectAccess(
        IFeatureGate gate,
        IProjectManager projects,
        ISettingsStore settings)
    {
        _gate = gate ?? throw new ArgumentNullException(nameof(gate));
        _projects = projects ?? throw new ArgumentNullException(nameof(projects));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));

        _gate.Changed += OnUpstreamChanged;
        _projects.Changed += OnUpstreamChanged;
    }

    public event EventHandler? Changed;

    public Guid? ActiveProjectId
    {
        get
        {
            lock (_lock)
            {
                int? cap = _gate.MaxProjects;
                if (cap is null) return null;

                var realProjects = _projects.Projects.Where(p => !p.IsDemo).ToList();
                if (realProjects.Count == 0) return null;

            // A stored id only counts while it still names an existing non-demo project; otherwise
            // the fallback below applies.
            var chosen = _settings.Load().ActiveProjectId;
            if (chosen is { } id
                    && realProjects.Any(p => p.Id == id))
                    return id;

                // Fallback: the most recently opened project wins, never-opened projects sort
                // last, and ties go to the earliest created.
                return realProjects
                    .OrderByDescending(p => p.LastOpenedAt ?? DateTimeOffset.MinValue)
                    .ThenBy(p => p.CreatedAt)
                    .First().Id;
            }
        }
    }

    public bool IsLocked(Guid projectId)
    {
        if (_gate.MaxProjects is null) return false;
        if (projectId == DemoProject.Id) return false;
        // When capped, any non-demo project other than the resolved active one is locked; with no
        // active project, nothing is.
        var active = ActiveProjectId;
        return active is { } a && a != projectId;
    }

    public bool CanSwitch
    {
        get
        {
            if (_gate.MaxProjects is null) return true;

            lock (_lock)
            {
                var active = _settings.Load().ActiveProjectId;
                // Switching is possible when nothing is stored or the stored id no longer matches
                // a non-demo project.
                return active is not { } id
                    || _projects.Projects.All(p => p.Id != id || p.IsDemo);
            }
        }
    }

    public bool UseProject(Guid projectId)
    {
        if (_gate.MaxProjects is null) return true;
        if (projectId == DemoProject.Id) return true;

        lock (_lock)
        {
            var settings = _settings.Load();
            if (settings.ActiveProjectId == projectId) return true;

            // A stored choice that still matches a listed project blocks the switch; a stale one
            // is overwritten.
            if (settings.ActiveProjectId is { } chosen
                && _projects.Projects.Any(p => p.Id == chosen))
            {
                return false;
            }

            _settings.Save(settings with { ActiveProjectId = projectId });
        }

        // Raised after the lock is released, so handlers run without holding it.
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public AddDecision CanAddProject()
    {
        int cap;
        if (_gate.MaxProjects is { } mp)
            cap = mp;
        else
            return new AddDecision(AddOutcome.Allowed);
        // Only non-demo projects count: with a cap of 1, zero gives Allowed and one gives AtCap.
        return _projects.Projects.Count(p => !p.IsDemo) < cap
            ? new AddDecision(AddOutcome.Allowed)
            : new AddDecision(AddOutcome.AtCap);
    }

    private void OnUpstreamChanged(object? sender, EventArgs e)
        => Changed?.Invoke(this, EventArgs.Empty);

    public void Dispose()
    {
        // Repeat calls are ignored, so the handlers are detached only once.
        if (_disposed) return;
        _disposed = true;
        _gate.Changed -= OnUpstreamChanged;
        _projects.Changed -= OnUpstreamChanged;
    }
}
