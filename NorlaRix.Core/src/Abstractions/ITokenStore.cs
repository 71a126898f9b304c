/*
 * Offers asynchronous, cancellable save, load and clear of StoredTokens, where a load may return
 * null.
 */
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Abstractions;

public interface ITokenStore
{
    Task SaveAsync(StoredTokens tokens, CancellationToken cancellationToken = default);
    Task<StoredTokens?> LoadAsync(CancellationToken cancellationToken = default);
    Task ClearAsync(CancellationToken cancellationToken = default);
}
