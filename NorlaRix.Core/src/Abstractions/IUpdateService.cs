/*
 * Checks for a nullable AvailableUpdate, downloads and installs it returning a bool, and can raise
 * ShutdownRequested.
 */
namespace NorlaRix.Core.Abstractions;

public interface IUpdateService
{
    bool IsSupported { get; }
    Task<AvailableUpdate?> CheckAsync(CancellationToken cancellationToken = default);
    Task<bool> DownloadAndInstallAsync(AvailableUpdate update, CancellationToken cancellationToken = default);
    event Action? ShutdownRequested;
}
