using System.Runtime.Versioning;
using System.Text.Json;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Models;
using Microsoft.Extensions.Logging;

namespace NorlaRix.Core.Mac.Auth;

/// <summary>
/// Persists <see cref="StoredTokens"/> as one generic-password item in the user's login
/// keychain, through <see cref="KeychainInterop"/>. Nothing is written to disk in plain text.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class KeychainTokenStore : ITokenStore
{
    private const string Service = "NorlaRix";
    private const string Account = "auth";

    private readonly ILogger<KeychainTokenStore> _logger;

    public KeychainTokenStore(ILogger<KeychainTokenStore> logger) => _logger = logger;

    public Task SaveAsync(StoredTokens tokens, CancellationToken cancellationToken = default)
    {
        var status = KeychainInterop.IsAvailable
            ? KeychainInterop.Save(Service, Account, "NorlaRix sign-in", JsonSerializer.SerializeToUtf8Bytes(tokens))
            : -1;
        if (status != KeychainInterop.ErrSecSuccess) _logger.LogWarning("Keychain save failed: {Status}", status);
        return Task.CompletedTask;
    }

    public Task<StoredTokens?> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!KeychainInterop.IsAvailable
            || KeychainInterop.Load(Service, Account, out var payload) != KeychainInterop.ErrSecSuccess
            || payload is null)
            return Task.FromResult<StoredTokens?>(null);
        try { return Task.FromResult(JsonSerializer.Deserialize<StoredTokens>(payload)); }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Keychain item is not a stored session");
            return Task.FromResult<StoredTokens?>(null);
        }
    }

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        if (KeychainInterop.IsAvailable) KeychainInterop.Delete(Service, Account);
        return Task.CompletedTask;
    }
}
