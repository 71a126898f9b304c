using NorlaRix.Core.Abstractions;

namespace NorlaRix.Core.Storage;

/// <summary>
/// Enforces the index-age window while the shell runs: a sweep shortly after
/// start for a disk idle since the last run, then one per day.
/// </summary>
public sealed class IndexSweeper : IDisposable
{
    /// <summary>First sweep this long after Start, so the storage access
    /// stays off the shell's startup path.
    /// </summary>
    private static readonly TimeSpan FirstSweep = TimeSpan.FromMinutes(3);

    /// <summary>Interval between sweeps: every 24 hours.</summary>
    private static readonly TimeSpan Interval = TimeSpan.FromHours(24);

    private readonly IProjectManager _projects;
    private readonly object _gate = new();
    private CancellationTokenSource? _cts;
    private Task? _loop;

    /// <summary>The outcome of the last sweep, what the UI reports — the
    /// empty report until one has run.
    /// </summary>
    public IndexSweepReport LastSweep { get; private set; } = IndexSweepReport.Empty;

    /// <param name="projects">Registry whose opened-project closure is protected.</param>
    public IndexSweeper(IProjectManager projects) => _projects = projects;

    /// <summary>Starts the background sweep loop. Idempotent.</summary>
    public void Start()
    {
        lock (_gate)
        {
            // A second call while a loop exists does nothing.
            if (_loop is not null) return;
            _cts = new CancellationTokenSource();
            _loop = Task.Run(() => RunAsync(_cts.Token));
        }
    }

    /// <summary>Sweeps now: dry run for the settings display, real for the
    /// Settings button. A real sweep's outcome becomes <see cref="LastSweep"/>.
    /// Never throws.
    /// </summary>
    /// <param name="dryRun">Report without deleting.</param>
    /// <returns>The targeted and kept indexes with their reasons.</returns>
    public IndexSweepReport SweepNow(bool dryRun)
    {
        // If the registry read fails, paths is null, enumerating it throws inside Sweep, and the
        // empty report comes back with nothing deleted.
        var report = IndexMaintenance.Sweep(RegisteredPaths(), dryRun);
        // A preview never replaces the last real outcome.
        if (!dryRun) LastSweep = report; // the last real (non-preview) pass
        return report;
    }

    /// <summary>Delete-as-forget: the project's index, before its row goes.
    /// Never throws.
    /// </summary>
    /// <param name="repositoryPath">Path of the repository being forgotten.</param>
    public void ForgetProject(string repositoryPath) => IndexMaintenance.Forget(repositoryPath);

    /// <returns>The registry's paths (the opened-project closure), or null when
    /// reading it fails — no sweep removes anything then.</returns>
    private IEnumerable<string>? RegisteredPaths()
    {
        // ToList runs the query here, inside the try, so a registry failure is caught now rather
        // than midway through a sweep.
        try { return _projects.Projects.Select(p => p.Path).ToList(); }
        catch { return null; }
    }

    /// <summary>First sweep after a delay, then one per interval until stopped.</summary>
    /// <param name="token">Stops the loop.</param>
    private async Task RunAsync(CancellationToken token)
    {
        try
        {
            // The token is passed in, so disposing during the startup wait ends the loop at once.
            await Task.Delay(FirstSweep, token).ConfigureAwait(false);
            while (!token.IsCancellationRequested)
            {
                var paths = RegisteredPaths();
                // A failed registry read skips this pass and leaves LastSweep as it was.
                if (paths is not null) LastSweep = IndexMaintenance.Sweep(paths, dryRun: false);
                // The interval starts after the sweep ends, so the start of each pass drifts later
                // by that sweep's duration.
                await Task.Delay(Interval, token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch { /* maintenance must never take the shell down */ }
    }

    /// <summary>Stops the sweep loop.</summary>
    public void Dispose()
    {
        CancellationTokenSource? cts;
        lock (_gate)
        {
            cts = _cts;
            // Clearing both fields lets a later Start begin a fresh loop.
            _cts = null;
            _loop = null;
        }
        // Cancelling wakes the pending Delay with OperationCanceledException, which ends RunAsync
        // quietly.
        try { cts?.Cancel(); cts?.Dispose(); }
        catch { /* shutdown path */ }
    }
}
