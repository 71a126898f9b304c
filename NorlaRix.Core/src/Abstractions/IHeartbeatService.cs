/*
 * Declares a heartbeat that can be started and stopped, exposes its health, and raises Invalidated
 * and Recovered events.
 */
namespace NorlaRix.Core.Abstractions;

public interface IHeartbeatService
{
    bool IsHealthy { get; }
    bool IsRunning { get; }
    event EventHandler? Invalidated;
    event EventHandler? Recovered;
    Task StartAsync(CancellationToken cancellationToken = default);
    Task StopAsync(CancellationToken cancellationToken = default);
}
