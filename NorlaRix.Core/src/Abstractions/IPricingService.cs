/*
 * Exposes the current PriceBook, whether it came from a server, and an asynchronous, cancellable
 * refresh.
 */
using NorlaRix.Core.Licensing;

namespace NorlaRix.Core.Abstractions;

public interface IPricingService
{
    PriceBook Current { get; }
    bool IsFromServer { get; }
    event EventHandler? Changed;
    Task RefreshAsync(CancellationToken cancellationToken = default);
}
