/*
 * Keeps one token record on disk as JSON encrypted with DPAPI, and makes every save, load and
 * clear wait on one shared semaphore so only one file operation runs at a time per instance.
 * Saving serializes, encrypts, writes a temporary sibling file and moves it over the target.
 * Loading reverses that chain and turns a read, decrypt or parse failure into a logged warning and
 * a null result, the same as a missing file. The public constructor uses the default per-user
 * path, while the internal one accepts any path.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Models;
using Microsoft.Extensions.Logging;

namespace NorlaRix.Core.Windows.Auth;

/// <summary>
/// Persists <see cref="StoredTokens"/> encrypted with the Windows Data Protection
/// API (CurrentUser scope). The file lives under
/// <c>%LOCALAPPDATA%\NorlaRix\auth.bin</c> and is only decryptable on the
/// same Windows account that wrote it — no plaintext ever touches disk.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiTokenStore : ITokenStore, IDisposable
{
    /// <summary>
    /// Save and load share these options, so both sides read and write the same compact,
    /// properties-only JSON shape.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        IncludeFields = false,
    };

    private readonly string _filePath;
    /// <summary>
    /// A semaphore with one slot works as an async mutex across SaveAsync, LoadAsync and
    /// ClearAsync; each one releases it in a finally block, so an exception inside cannot leave it
    /// held.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly ILogger<DpapiTokenStore> _logger;
    private bool _disposed;

    public DpapiTokenStore(ILogger<DpapiTokenStore> logger)
        : this(logger, DefaultFilePath())
    {
    }

    /// <summary>
    /// Both arguments are checked here, so the rest of the class can assume a non-null logger and
    /// path.
    /// </summary>
    internal DpapiTokenStore(ILogger<DpapiTokenStore> logger, string filePath)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _filePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
    }

    private static string DefaultFilePath()
    {
        var localAppData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localAppData, "NorlaRix", "auth.bin");
    }

    public async Task SaveAsync(StoredTokens tokens, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(tokens);

        // The wait sits before the try block, so a cancelled wait throws without releasing a slot
        // it never took.
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var plain = JsonSerializer.SerializeToUtf8Bytes(tokens, JsonOptions);
            var protectedBytes = ProtectedData.Protect(plain, optionalEntropy: null, DataProtectionScope.CurrentUser);

            // GetDirectoryName gives null or empty for a bare file name; in that case there is no
            // folder to create and the file goes to the current directory.
            var dir = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // Writing to "auth.bin.tmp" first and then moving it with overwrite means a write that
            // fails or is cancelled leaves the previous file untouched. Only a fully written file
            // replaces it.
            var tempPath = _filePath + ".tmp";
            await File.WriteAllBytesAsync(tempPath, protectedBytes, cancellationToken).ConfigureAwait(false);
            File.Move(tempPath, _filePath, overwrite: true);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<StoredTokens?> LoadAsync(CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A missing file is the normal "no tokens yet" case, so it returns null without
            // logging a warning.
            if (!File.Exists(_filePath)) return null;

            byte[] protectedBytes;
            try
            {
                protectedBytes = await File.ReadAllBytesAsync(_filePath, cancellationToken).ConfigureAwait(false);
            }
            catch (IOException ex)
            {
                _logger.LogWarning(ex, "Failed to read auth token file");
                return null;
            }

            byte[] plain;
            try
            {
                plain = ProtectedData.Unprotect(protectedBytes, optionalEntropy: null, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException ex)
            {
                // File was tampered with or written by another user — treat as missing.
                _logger.LogWarning(ex, "Failed to decrypt auth tokens; treating as missing");
                return null;
            }

            try
            {
                // A payload that is the JSON literal null also gives a null result here, without
                // any exception.
                return JsonSerializer.Deserialize<StoredTokens>(plain, JsonOptions);
            }
            catch (JsonException ex)
            {
                _logger.LogWarning(ex, "Failed to deserialize auth tokens; treating as missing");
                return null;
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Clearing when no file exists is a silent no-op. An IOException during delete is only
            // logged, so callers never see ClearAsync fail for that reason.
            if (File.Exists(_filePath))
            {
                try
                {
                    File.Delete(_filePath);
                }
                catch (IOException ex)
                {
                    _logger.LogWarning(ex, "Failed to delete auth token file");
                }
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Calling this again does nothing because of the _disposed flag. It only frees the semaphore
    /// and leaves the token file on disk.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _lock.Dispose();
    }
}
