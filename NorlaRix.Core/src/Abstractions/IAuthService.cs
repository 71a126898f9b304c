using NorlaRix.Core.Licensing;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Abstractions;

/// <summary>
/// Result of checking whether another item may be added under the current allowance.
/// </summary>
public enum AddOutcome { Allowed, AtCap }

public interface IAuthService
{
    bool IsRestored { get; }
    bool IsAuthenticated { get; }
    Tier Tier { get; }
    string? AccountEmail { get; }
    string? CurrentAccessToken { get; }
    event EventHandler? AuthStateChanged;
    /// <summary>
    /// Reloads a saved session; IsRestored reports whether this has run.
    /// </summary>
    Task RestoreFromStoreAsync(CancellationToken cancellationToken = default);
    Task<SignInOutcome> SignInAsync(CancellationToken cancellationToken = default);
    Task SignOutAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns whether a new access token was obtained.
    /// </summary>
    Task<bool> RefreshAccessTokenAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// When the session was last validated, or null if it never was.
    /// </summary>
    DateTimeOffset? LastValidatedAt { get; }

    /// <summary>
    /// Records that the session has been validated.
    /// </summary>
    Task MarkValidatedAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The perpetual license being presented, or null when there is none.
    /// </summary>
    PerpetualLicense? PerpetualLicense { get; }

    /// <summary>
    /// Drops the stored perpetual license.
    /// </summary>
    void DropPerpetualLicense();
}
