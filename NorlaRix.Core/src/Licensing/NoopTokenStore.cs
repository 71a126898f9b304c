using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Licensing;

/// <summary>Nothing to load or save when there are no session tokens to track.</summary>
internal sealed class NoopTokenStore : ITokenStore
{
    public Task SaveAsync(StoredTokens tokens, CancellationToken cancellationToken = default) => Task.CompletedTask;
    /// <summary>
    /// Load always returns null, so callers see no saved session, and Save discards what it is
    /// given.
    /// </summary>
    public Task<StoredTokens?> LoadAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<StoredTokens?>(null);
    public Task ClearAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
}
