/*
 * Serves as the update service for the Microsoft Store build: updates are reported unsupported,
 * every check returns no update, every install request returns false, and the class itself never
 * raises ShutdownRequested.
 */
using NorlaRix.Core.Abstractions;

namespace NorlaRix.Desktop.Services.Updates;

/// <summary>Microsoft Store build: updates are managed externally (the Store, when available).</summary>
internal sealed class StoreManagedUpdateService : IUpdateService
{
    public bool IsSupported => false;

    public Task<AvailableUpdate?> CheckAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<AvailableUpdate?>(null);

    public Task<bool> DownloadAndInstallAsync(AvailableUpdate update, CancellationToken cancellationToken = default)
        => Task.FromResult(false);

    public event Action? ShutdownRequested;
}
