using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Files;
using NorlaRix.Core.Models;
using NorlaRix.Core.Projects;
using NorlaRix.Core.Relationships;
using NorlaRix.Core.Stacks;
using NorlaRix.Core.Stacks.Containers;

namespace NorlaRix.Mcp.Session;

// The open stores, the detected stacks and the derived maps the MCP tools
// share for the life of the process. A repository is indexed because it
// is asked about, not because the editor is looking at it, which is the whole
// point of running from the command line.
public sealed class RepoSessionCache
{
    private readonly ICodeIndexService _index;
    private readonly ISymbolStoreFactory _factory;
    private readonly IRelationshipService _relationships;
    private readonly IProjectAccess _access;
    private readonly IProjectManager _projects;
    private readonly IFeatureGate _features;
    private readonly ICallGraphService _callGraph;
    private readonly ContainerOverrideService _containerOverrides;

    /// <summary>
    /// Keyed by full path with case-insensitive comparison, so two spellings of one folder that
    /// differ only in case share a single session and store.
    /// </summary>
    private readonly Dictionary<string, RepoSession> _sessions =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A null report is cached too, so a failed detection is not retried on every call for the life
    /// of the process.
    /// </summary>
    private readonly Dictionary<string, StackReport> _stacks = new(StringComparer.OrdinalIgnoreCase);

    // The analyzer set per repository — recognition is fuzzy, so it is worked
    // out once and kept rather than recomputed on every map an MCP call draws.
    private readonly Dictionary<string, ContainerOutcome> _containers =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();

    public RepoSessionCache(
        ICodeIndexService index,
        ISymbolStoreFactory factory,
        IRelationshipService relationships,
        IProjectAccess access,
        IProjectManager projects,
        IFeatureGate features,
        ICallGraphService callGraph,
        ContainerOverrideService containerOverrides)
    {
        _index = index;
        _factory = factory;
        _relationships = relationships;
        _access = access;
        _projects = projects;
        _features = features;
        _callGraph = callGraph;
        _containerOverrides = containerOverrides;
    }

    internal ISymbolStore Store(string path) => SessionFor(path).Store;

    // The path has to exist, and on a capped plan it has to sit inside a
    // registered project that holds the slot. The Free cap is enforced on the
    // owning project, not on the folder.
    private string RequireRepo(string path)
    {
        // Normalising first makes relative paths and trailing-separator variants land on the same
        // cache key.
        var full = Path.GetFullPath(path);
        if (!Directory.Exists(full)) throw new DirectoryNotFoundException($"Repository path not found: {full}");
        if (!IsAllowed(full, out var reason)) throw new InvalidOperationException(reason);
        return full;
    }

    private bool IsAllowed(string fullPath, out string reason)
    {
        reason = string.Empty;
        if (_features.MaxProjects is null) return true; // Pro/trial — no cap

        var owner = ProjectScope.Owning(_projects.Projects, fullPath);
        if (owner is null)
        {
            reason = "This project is not registered in NorlaRix. The Free plan covers one registered project — "
                   + "add it in the app, or upgrade to Pro to use any repository.";
            return false;
        }

        if (_access.IsLocked(owner.Id))
        {
            reason = $"'{owner.Name}' is locked: the Free plan covers one project at a time and another one currently holds the slot. "
                   + $"Remove that project in NorlaRix to free it, or upgrade to Pro to work across all of them.";
            return false;
        }
        return true;
    }

    private RepoSession SessionFor(string path)
    {
        var full = RequireRepo(path);
        lock (_gate)
        {
            // A second caller for the same repository gets the session already built, so the store
            // is opened only once per path.
            if (_sessions.TryGetValue(full, out var existing)) return existing;

            var storePath = _factory.ResolveStorePath(full);
            var store = _factory.Open(storePath);
            var state = new RepoSession(full, store);

            // A store that already holds the project answers immediately and
            // re-checks in the background; one that is empty cannot answer at
            // all, so this call waits for the first index.
            var alreadyIndexed = store.GetStats().Files > 0;

            if (alreadyIndexed)
            {
                // The session is published before the background pass starts, so callers can read
                // the existing index while it is refreshed.
                _sessions[full] = state;
                state.Refreshing = Task.Run(() => Refresh(full, storePath));
            }
            else
            {
                // An empty store is indexed while the lock is held, so every other repository
                // waits behind the first index of this one. On failure the store is closed and
                // nothing is cached, so the next call tries again from scratch.
                try { _index.IndexRepository(full, store); }
                catch { store.Dispose(); throw; }
                _sessions[full] = state;
            }

            return state;
        }
    }

    // Opens its own connection because the store in the session is read
    // concurrently by in-flight tool calls, and writing through it would race.
    private void Refresh(string full, string storePath)
    {
        using var writable = _factory.Open(storePath);
        _index.IndexRepository(full, writable);
        // Runs after the write completes, so the next Roles, FileGraph or Wiring call rebuilds
        // from the refreshed contents.
        InvalidateDerived(full);
    }

    // Any work already in flight has to land before the maps are computed,
    // otherwise they describe the repository as it was.
    // A store that has finished indexing, or sits behind nothing still running.
    internal ISymbolStore SettledStore(string path)
    {
        var session = SessionFor(path);
        WaitForRefresh(session);
        return session.Store;
    }

    // Blocks until the background pass opened at attach has finished, for the
    // calls that are about to ask the store a question it must be able to
    // answer now rather than hand back whatever the last pass left behind. One
    // that finds nothing running returns at once, so this is free the rest of
    // the time.
    internal void Settle(string path) => SettledStore(path);

    private void WaitForRefresh(RepoSession session)
    {
        Task? pending;
        // The task is read under the lock but awaited outside it, so a wait here never blocks
        // other repositories' calls.
        lock (_gate) pending = session.Refreshing;
        if (pending is null) return;

        try { pending.Wait(); }
        catch (AggregateException) { } // a failed pass is not worth failing the question over
        finally
        {
            // Cleared even when the pass failed, so later calls do not wait on it again.
            lock (_gate) session.Refreshing = null;
        }
    }

    internal StackReport? Stack(string path)
    {
        var full = RequireRepo(path);
        lock (_gate)
        {
            if (_stacks.TryGetValue(full, out var cached)) return cached;

            StackReport? report = null;
            try
            {
                // Runs synchronously while the lock is held, so concurrent calls for any
                // repository wait until detection finishes.
                report = new StackDetector(_index).AnalyzeDeepAsync(full).GetAwaiter().GetResult();
            }
            catch { /* detection is advisory — the tools still answer without it */ }
            _stacks[full] = report;
            return report;
        }
    }

    // Whether holding more than one application here is allowed at all. The
    // per-application views are the editor's, so the app argument of a tool call
    // has nothing to do without it.
    internal bool AppScopeAllowed(string path, out string reason)
    {
        reason = string.Empty;
        if (_features.MaxApps is not { } cap) return true;

        var full = Path.GetFullPath(path);

        // The demo project is never capped: the trial demo is the product's
        // first screen, and no indexed app is ever refused on its account.
        var project = ProjectScope.Owning(_projects.Projects, full);
        if (project is { IsDemo: true }) return true;

        var real = Containers(full)?.Set.Real.Count() ?? 0;
        // With a cap of 1, a repository with 1 real application passes and one with 2 is refused.
        // A failed container resolution counts as 0 and always passes.
        if (real <= cap) return true;

        reason = $"This repository holds {real} separate applications and the Free plan covers one, so "
               + "every answer here is about the whole repository. Upgrade to Pro to analyse each application on its own.";
        return false;
    }

    // The whole-app map the editor's container view shows, resolved once per
    // repository and kept. A prebuilt index is an overlay on detection: declare
    // an application the analyzers missed and it joins, re-draw one of theirs
    // and it replaces them, exclude a false one and it drops — so the answer
    // cached here is the one the GUI was given, not the raw detection.
    internal ContainerOutcome? Containers(string path)
    {
        var full = RequireRepo(path);
        // Any background refresh is waited out before the lock is taken, because the refresh
        // takes the same lock when it finishes.
        ISymbolStore? settled = null;
        try { settled = SettledStore(full); }
        catch { /* treated below like any other failed container resolution */ }
        lock (_gate)
        {
            if (_containers.TryGetValue(full, out var cached)) return cached;

            ContainerOutcome? outcome = null;
            try
            {
                var detected = new StackDetector(_index).AnalyzeContainersAsync(full).GetAwaiter().GetResult();

                // The overrides resolve against the store settled above, outside the lock.
                if (settled is not null) outcome = _containerOverrides.Resolve(full, detected, settled);
            }
            catch { /* containers are advisory — repository-wide lookup still answers */ }
            _containers[full] = outcome;
            return outcome;
        }
    }

    // Entry points, lifecycle, containers and middle — the in-database picture
    // an agent reaches for too late when it wades through controllers instead.
    internal RoleMap Roles(string path)
    {
        var session = SessionFor(path);
        WaitForRefresh(session);
        lock (_gate)
        {
            var cached = session.Roles;
            // Stack is called inside the lock and may run detection on the first call.
            if (cached is null) session.Roles = cached = _relationships.GetRoles(session.Store, Stack(session.FullPath));
            return cached;
        }
    }

    // The file graph the Dallazo map's Files view draws — import, inheritance,
    // include and call edges between project files — kept on the session so
    // flow, call-site and route-for-target answers read the same structural
    // view the map renders instead of rebuilding it on every call.
    internal RelationshipGraph FileGraph(string path)
    {
        var session = SessionFor(path);
        WaitForRefresh(session);
        lock (_gate)
        {
            var cached = session.FileGraph;
            if (cached is null)
                session.FileGraph = cached = _relationships.GetProjectGraph(session.Store, ProjectGraphScope.Files, Stack(session.FullPath));
            return cached;
        }
    }

    // The file-wiring collection the Dallazo map's click path reads side rails
    // from — calls in/out per file, files that use a symbol, extras the
    // relational store never carries (generated migration wiring, cross-project
    // call edges) and the full symbol table — built once from the names-only
    // store passes and kept on the session instead of being recomputed every
    // GetFileWiring hit.
    internal FileWiring Wiring(string path)
    {
        var session = SessionFor(path);
        WaitForRefresh(session);
        lock (_gate)
        {
            var cached = session.Wiring;
            if (cached is null)
                session.Wiring = cached = FileDependencyBuilder.BuildWiring(
                    session.Store, _callGraph.Build(session.Store), Stack(session.FullPath));
            return cached;
        }
    }

    // The coarser levels reuse the file graph the editor's map already shows,
    // so asking for them builds nothing a second time. Only the class and
    // function levels are drawn here.
    internal RelationshipGraph ProjectGraph(string path, ProjectGraphScope scope)
        => scope is not (ProjectGraphScope.Auto or ProjectGraphScope.Files)
            ? _relationships.GetProjectGraph(Store(path), scope, Stack(path))
            : FileGraph(path);

    // Drops anything derived from the store's contents, so the next call
    // rebuilds it from the refreshed index.
    internal void InvalidateDerived(string fullPath)
    {
        lock (_gate)
        {
            // Only repositories that already have a session are touched; an unknown path is
            // ignored.
            if (_sessions.TryGetValue(fullPath, out var state)) state.InvalidateDerived();
        }
    }

    // Whether the repository is fully indexed, and how much of it is in the
    // store. Waiting out the background pass is bounded by the caller's budget
    // — the client's own timeout is what ends a call, not this tool.
    internal IndexState Status(string path, int waitMs)
    {
        var session = SessionFor(path);

        Task? pending;
        lock (_gate) pending = session.Refreshing;

        if (pending is not null && waitMs > 0)
        {
            // The wait is capped at 600,000 ms (ten minutes) whatever budget the caller asks for;
            // a timeout just reports not done.
            try { pending.Wait(TimeSpan.FromMilliseconds(Math.Min(waitMs, 600_000))); }
            catch (AggregateException) { }
        }

        // A pass that has already finished reports done even when waitMs is 0.
        var done = pending is null || pending.IsCompleted;
        if (done) lock (_gate) session.Refreshing = null;

        lock (_gate) return new IndexState(done, session.Store.GetStats());
    }
}
