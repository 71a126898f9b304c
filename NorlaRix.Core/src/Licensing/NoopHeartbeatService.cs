using NorlaRix.Core.Abstractions;

namespace NorlaRix.Core.Licensing;

/// <summary>
/// A perpetual key has no server session, so there is no heartbeat to run and no license to invalidate.
/// Kept as a named no-op (rather than null at the call sites) so lifecycle code doesn't branch on which
/// edition it is running.
/// </summary>
internal sealed class NoopHeartbeatService : IHeartbeatService
{
    // Always healthy and never running.
    public bool IsHealthy => true;
    public bool IsRunning => false;

    /// <summary>
    /// Subscriptions are discarded, so handlers attached here are never called.
    /// </summary>
    public event EventHandler? Invalidated { add { } remove { } }
    public event EventHandler? Recovered { add { } remove { } }

    /// <summary>
    /// Start and stop complete immediately and change nothing, so IsRunning stays false.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task StopAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
}
